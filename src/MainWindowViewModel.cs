using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using TVBrowser.Licensing;
using TVBrowser.Models;
using TVBrowser.Utility;
using Wpf.Ui.Controls;

#pragma warning disable CA1416

namespace TVBrowser;

public partial class MainWindowViewModel : ObservableObject
{
    [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    //? filters
    public const string NotListed = "?";

    public ChoiceFilter Providers { get; } = new(M3UStation.MovePlaylists(Properties.Settings.Default.Playlists), "All playlists",
        "No playlists", "playlists", value =>
        {
            Properties.Settings.Default.Playlists = value;
            Properties.Settings.Default.Save();
        }, '|');

    public ChoiceFilter Categories { get; } = new(Properties.Settings.Default.Categories, "All categories",
        "No categories", "categories", value =>
        {
            Properties.Settings.Default.Categories = value;
            Properties.Settings.Default.Save();
        });

    public ChoiceFilter Countries { get; } = new(Properties.Settings.Default.Country, "All countries",
        "No countries", "countries", value =>
        {
            Properties.Settings.Default.Country = value;
            Properties.Settings.Default.Save();
        });

    public ChoiceFilter Languages { get; } = new(Properties.Settings.Default.Languages, "All languages",
        "No languages", "languages", value =>
        {
            Properties.Settings.Default.Languages = value;
            Properties.Settings.Default.Save();
        });

    private string _filterText;

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (_filterText == value) return;
            _filterText = value;
            OnPropertyChanged(nameof(FilterText));
            ApplyFilteredChannelStreams();
        }
    }

    public string SearchPlaceholder => IsGuideUnlocked
        ? "Search channels and shows (Ctrl+F)"
        : "Search channels (Ctrl+F)";

    //? channel list
    public ChannelHealth Health { get; } = ChannelHealth.Load();

    readonly M3UStation _allProvider = new()
    {
        Name = "All",
        Url = "#SystemAll#"
    };

    readonly M3UStation _favoritesProvider = new()
    {
        Name = "Favorites",
        Url = "#SystemFavorites#"
    };

    readonly M3UStation _hiddenProvider = new()
    {
        Name = "Hidden",
        Url = "#SystemHidden#"
    };

    List<string> HiddenData { get; set; } = [];
    List<string> FavoritesData { get; set; } = [];

    //? filter visibility toggles
    [ObservableProperty] private bool _areFavoritesFiltered;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHiddenChannels))]
    private bool _areHiddenFiltered = true;

    //? filtered channel lists
    public BulkObservableCollection<M3UStream> FilteredChannelStreams { get; } = [];
    public ObservableCollection<M3UStation> UserDefinedChannelProviders { get; set; } = [];
    public ObservableCollection<M3UStation> ChannelProviders { get; set; } = [];

    public MainWindowViewModel()
    {
        PIPItem = new MediaItem();
        TvShare = MakeTvShare();
        Scheduler = new RecordingScheduler(Dispatcher.CurrentDispatcher);

        Providers.Changed += (_, _) => PlaylistsChanged();
        Categories.Changed += (_, _) => ApplyFilteredChannelStreams();
        Countries.Changed += (_, _) => ApplyFilteredChannelStreams();
        Languages.Changed += (_, _) => ApplyFilteredChannelStreams();

        Scheduler.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(HasScheduledRecordings));
            OnPropertyChanged(nameof(ScheduledRecordingText));
            // Scheduling changes the recording marks on cells, so an open grid is rebuilt.
            if (IsGuideGridShown) BuildGuideGrid();
        };
        Scheduler.RecordingFinished += (_, result) =>
        {
            // A recording that finished without a path is not offered.
            if (result.Path == null) return;
            SavedRecording = new RecordingFile(result.Path);
            if (IsRecordingsVisible) LoadRecordings();
        };

        ProvidersLoadingText = "Loading providers…";
        UpdateChannelListStatus();

        _volume = Properties.Settings.Default.LastVolume;
        OnPropertyChanged(nameof(Volume));

        LoadSavedValues();

        // keeps what's on now current, in the list and in the guide
        _guideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _guideTimer.Tick += (_, _) =>
        {
            // The program guide is refreshed with UTC, while the grid uses local time; both go
            // through UpdateGuideGrid.
            var now = DateTimeOffset.UtcNow;
            foreach (var p in UserDefinedChannelProviders)
                p.UpdateGuide(now);
            UpdateGuideGrid();
        };
        _guideTimer.Start();

        PIPItem.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MediaItem.IsVisible))
                OnPropertyChanged(nameof(IsPipShown));
        };

        _updateCheck.Changed += () =>
        {
            OnPropertyChanged(nameof(UpdateText));
            OnPropertyChanged(nameof(IsUpdateAvailable));
        };
    }

    public void StartLoading()
    {
        // The shipped scan is seeded before providers load, so ApplySavedFlags sees those failures
        // on first load.
        ApplyShippedScan();
        GetProviders();
        _ = LoadLanguagesAsync();
        _updateCheck.Start();
        UpdateChannelChecks();
        UpdateTvShare();
    }

    void LoadSavedValues()
    {
        FavoritesData = TryDeserialize<List<string>>(Properties.Settings.Default.Favorites) ?? [];
        HiddenData = TryDeserialize<List<string>>(Properties.Settings.Default.Hidden) ?? [];
    }

    //? hidden channel methods
    public bool ShowHiddenChannels
    {
        get => !AreHiddenFiltered;
        set => AreHiddenFiltered = !value;
    }

    void UpdateCategories()
    {
        var streams = SelectedProvider?.ChannelStreams ?? [];
        // channels that claim no category share one "?" row, which sorts last
        Categories.Update(streams.SelectMany(x => x.Groups.Length > 0
                ? x.Groups.Select(g => (Key: g.ToLowerInvariant(), Label: g))
                : [(Key: "?", Label: "No category")])
            .GroupBy(g => g.Key)
            .Select(g => (Key: g.Key, Label: g.First().Label, Count: g.Count()))
            .OrderBy(c => c.Key == "?")
            .ThenBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase));
        Countries.Update(streams.GroupBy(ChannelFilter.CountryKey)
            .Select(g => (Key: g.Key, Label: CountryName(g.Key), Count: g.Count()))
            .OrderBy(c => c.Key == "?")
            .ThenBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase));
        Languages.Update(streams.SelectMany(ChannelFilter.LanguageKeys)
            .GroupBy(l => l)
            .Select(g => (Key: g.Key, Label: g.Key == "?" ? "Language not listed" : g.Key, Count: g.Count()))
            .OrderBy(c => c.Key == "?")
            .ThenBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>the English name of a region code; a code .NET doesn't know shows as itself.</summary>
    static string CountryName(string code)
    {
        // the "?" bucket; RegionInfo throws on a code it doesn't know
        if (code == "?") return "Country not listed";
        try
        {
            return new RegionInfo(code).EnglishName;
        }
        catch (ArgumentException)
        {
            return code;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChannelListMessage))]
    private string _channelListMessage;

    [ObservableProperty] private bool _isChannelListLoading;

    /// <summary>whether the list is empty because the ticked playlists failed to load, so they can be retried</summary>
    [ObservableProperty] private bool _canRetryProvider;

    public bool HasChannelListMessage => ChannelListMessage != null;

    /// <summary>failures after which a channel counts as not playing</summary>
    public const int HideAfterFailures = 2;

    /// <summary>records whether a channel played, and shows it on every copy of that channel</summary>
    public void ReportPlayResult(M3UStream stream, bool played)
    {
        // a channel that plays and had no failures has nothing to clear
        int failures;
        if (played)
        {
            // Succeeding when nothing had failed changes nothing, so it returns here without
            // touching Health or refreshing every copy of the channel.
            if (stream.FailedStarts == 0 && Health.FailuresFor(stream.url) == 0)
                return;
            Health.Played(stream.url);
            failures = 0;
        }
        else
            failures = Health.Failed(stream.url);
        // Every copy of this URL in every playlist gets the new count through ShowHealth; this
        // line sets the count on the instance that was actually played.
        stream.FailedStarts = failures;
        stream.FailedOnCheck = false;
        ShowHealth(stream.url);
    }

    void ShowHealth(string url)
    {
        var failures = Health.FailuresFor(url);
        var onlyChecks = Health.OnlyChecksFailed(url);
        foreach (var c in UserDefinedChannelProviders.SelectMany(p => p.ChannelStreams)
            .Where(c => c.url == url))
        {
            c.FailedStarts = failures;
            c.FailedOnCheck = onlyChecks;
        }

        OnPropertyChanged(nameof(NotPlayingText));
        DropIfHidden(url);
    }

    /// <summary>falling out of the list while it's shown fools whoever's scrolling, so
    /// it waits until the channel is no longer the one playing</summary>
    internal void DropIfHidden(string url)
    {
        // Nothing is dropped unless hiding is turned on and the URL has at least HideAfterFailures
        // (2) failures on record.
        if (!HideNotPlaying || Health.FailuresFor(url) < HideAfterFailures)
            return;
        // The playing channel is passed over even when it has failed often enough to hide, so it
        // stays in the list until SelectedChannelStream moves off it.
        var dropped = FilteredChannelStreams.Where(c => c.url == url && c != _selectedChannelStream).ToList();
        if (dropped.Count == 0) return;
        foreach (var c in dropped)
            FilteredChannelStreams.Remove(c);
        UpdateChannelListStatus();
        if (IsGuideVisible)
            BuildGuideGrid();
    }

    /// <summary>drops what failed when this build last tested the list, so a new install starts with the
    /// channels that already failed out of sight; once per build, and never when those failures are old</summary>
    void ApplyShippedScan()
    {
        var scan = ShippedScan.Load();
        if (scan == null) return;
        // The round-trip ("O") form of the scan time is what marks a scan as applied, so a scan
        // with a different timestamp is applied again.
        var stamp = scan.ScannedUtc.ToString("O");
        if (Properties.Settings.Default.ShippedScanApplied == stamp) return;
        // A stale scan is marked applied without seeding Health.
        if (!scan.IsStale(DateTime.UtcNow))
            Health.Seed(scan.Urls, HideAfterFailures);
        // recorded whether or not it counted, so a stale scan isn't reconsidered on every start
        Properties.Settings.Default.ShippedScanApplied = stamp;
        Properties.Settings.Default.Save();
    }

    /// <summary>the channels whose address gets pinged, favorites first so they're the first to be checked</summary>
    IEnumerable<M3UStream> ChannelsToCheck()
    {
        var list = FilteredChannelStreams.ToList();
        // Favorites come first and the playing channel is left out, so checks never compete with
        // the stream being watched.
        return list.Where(c => c.IsFavorite).Concat(list.Where(c => !c.IsFavorite))
            .Where(c => c != _selectedChannelStream);
    }

    ChannelChecker _checker;
    int _loadGeneration;

    public bool CheckChannels
    {
        get => Properties.Settings.Default.CheckChannels;
        set
        {
            if (CheckChannels == value) return;
            Properties.Settings.Default.CheckChannels = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(CheckChannels));
            UpdateChannelChecks();
        }
    }

    public void UpdateChannelChecks(bool windowOpen = true)
    {
        _checker ??= new ChannelChecker(Health, ChannelsToCheck, ShowHealth);
        // A stopped or disabled check keeps its checker, so Reset and the health it holds survive
        // turning the check off and on.
        if (CheckChannels && windowOpen) _checker.Start();
        else _checker.Stop();
    }

    [ObservableProperty]
    private bool _isFullScreen;

    [ObservableProperty]
    private double _videoBlackoutOpacity = 1;

    [ObservableProperty]
    private Visibility _settingsVisibility = Visibility.Collapsed;

    private M3UStation _selectedProvider;

    public M3UStation SelectedProvider => _selectedProvider;

    partial void OnSettingsVisibilityChanged(Visibility value)
    {
        OnPropertyChanged(nameof(IsPipShown));
    }

    //?? hidden channels handling
    [RelayCommand]
    private void ForgetNotPlaying()
    {
        Health.Clear();
        _checker?.Reset();
        foreach (var stream in UserDefinedChannelProviders.SelectMany(p => p.ChannelStreams))
        {
            stream.FailedStarts = 0;
            stream.FailedOnCheck = false;
        }

        OnPropertyChanged(nameof(NotPlayingText));
        ApplyFilteredChannelStreams();
        OsdRequested?.Invoke(this, "Every channel will be tried again");
    }

    public bool HideNotPlaying
    {
        get => Properties.Settings.Default.HideNotPlaying;
        set
        {
            if (HideNotPlaying == value) return;
            Properties.Settings.Default.HideNotPlaying = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(HideNotPlaying));
            ApplyFilteredChannelStreams();
        }
    }

    public string NotPlayingText => Health.Count switch
    {
        0 => "No channel has failed to play in the last week.",
        1 => "1 channel didn't play or answer when last tried.",
        var n => $"{n:N0} channels didn't play or answer when last tried."
    };

    /// <summary>hides a channel from the list, or shows it again</summary>
    [RelayCommand]
    public void ToggleHideChannel(M3UStream s)
    {
        if (s.IsHidden)
        {
            // The match is by channel name, not URL, so hiding or favoriting one stream covers
            // every stream with that name once ApplySavedFlags runs.
            HiddenData.Remove(s.channel);
            _hiddenProvider.ChannelStreams.Remove(s);
            s.IsHidden = false;
        }
        else
        {
            HiddenData.Add(s.channel);
            _hiddenProvider.ChannelStreams.Add(s);
            s.IsHidden = true;
        }

        ApplyFilteredChannelStreams();

        string json = JsonSerializer.Serialize(HiddenData.ToList());
        Properties.Settings.Default.Hidden = json;
        Properties.Settings.Default.Save();
    }

    //?? favorites handling
    [RelayCommand]
    public void ToggleFavoriteChannel(M3UStream s)
    {
        if (s.IsFavorite)
        {
            FavoritesData.Remove(s.channel);
            _favoritesProvider.ChannelStreams.Remove(s);
            s.IsFavorite = false;
        }
        else
        {
            FavoritesData.Add(s.channel);
            _favoritesProvider.ChannelStreams.Add(s);
            s.IsFavorite = true;
        }

        ApplyFilteredChannelStreams();

        string json = JsonSerializer.Serialize(FavoritesData.ToList());
        Properties.Settings.Default.Favorites = json;
        Properties.Settings.Default.Save();
    }


    //? apply filters
    internal void ApplyFilteredChannelStreams()
    {
        if (SelectedProvider == null)
        {
            FilteredChannelStreams.Clear();
            UpdateChannelListStatus();
            return;
        }

        var options = new ChannelFilterOptions
        {
            Text = FilterText,
            FavoritesOnly = AreFavoritesFiltered,
            LeaveOutHidden = AreHiddenFiltered,
            Categories = Categories.Active,
            Countries = Countries.Active,
            Languages = Languages.Active,
            HideAfterFailures = HideNotPlaying ? HideAfterFailures : null,
            Keep = _selectedChannelStream,
            // shows are in the guide, which is part of selling it; people who
            // haven't bought it search channels and the filter doesn't show a
            // channel because a show's name matches
            SearchShows = IsGuideUnlocked,
            Now = DateTimeOffset.Now
        };

        FilteredChannelStreams.ReplaceAll(ChannelFilter.Apply(SelectedProvider.ChannelStreams, options));


        UpdateChannelListStatus();
        if (IsGuideVisible) BuildGuideGrid();
    }

    string FilterDescription => string.Join(", ",
        new[] { Categories, Countries, Languages }.Where(f => f.Active != null).Select(f => f.Text));

    //?? filter text handling
    public string ChannelCountText => FilteredChannelStreams.Count == 1
        ? "1 channel"
        : $"{FilteredChannelStreams.Count:N0} channels";

    void UpdateChannelListStatus()
    {
        OnPropertyChanged(nameof(ChannelCountText));

        var ticked = TickedPlaylists.ToList();
        string message = null;
        bool loading = false, retryable = false;

        // Messages are only set when the list is empty. The checks run from most to least
        // fundamental and the first one that applies wins.
        if (FilteredChannelStreams.Count <= 0)
        {
            if (IsLoadingProviders || ticked.Any(p => p.IsLoading))
            {
                message = ProvidersLoadingText ?? "Loading channels…";
                loading = true;
            }
            else if (UserDefinedChannelProviders.Count == 0)
            {
                message = "No playlists. Add an M3U playlist in Settings.";
            }
            else if (Providers.Active is { Count: 0 })
            {
                message = "No playlists are ticked. Pick some under Playlists.";
            }
            else if (ticked.Count > 0 && ticked.All(p => p.LoadError != null))
            {
                // all of them: one working is enough to leave, so the message only says why
                // empty once every ticked playlist has failed
                message = ticked.Count == 1 ? ticked[0].LoadError : "The playlists ticked couldn't be loaded.";
                retryable = true;
            }
            else if (!string.IsNullOrWhiteSpace(FilterText))
                message = IsGuideUnlocked
                    ? $"No channels or shows match \"{FilterText.Trim()}\"."
                    : $"No channels match \"{FilterText.Trim()}\".";
            // the bar's own controls can leave nothing behind, and then there's nothing to tick —
            // so the message has to say which row it was
            else if (new[] { Categories, Countries, Languages }.FirstOrDefault(f => f.Active is { Count: 0 }) is
                     { } emptyRow)
                message = emptyRow == Categories ? "No categories are ticked. Pick some under Categories."
                    : emptyRow == Countries ? "No countries are ticked. Pick some under Countries."
                    : "No languages are ticked. Pick some under Languages.";
            else if (AreFavoritesFiltered && _favoritesProvider.ChannelStreams.Count == 0)
                message = "No favorites yet. Click ♡ next to a channel to add it.";
            else if (AreFavoritesFiltered)
                message = FilterDescription.Length > 0
                    ? $"No favorites for {FilterDescription}."
                    : "No favorites in the playlists ticked.";
            else if (FilterDescription.Length > 0)
                message = $"No channels for {FilterDescription}.";
            else if (_allProvider.ChannelStreams.Count > 0)
                message = "Every channel here is hidden.";
            else
                message = "No channels.";
        }

        ChannelListMessage = message;
        IsChannelListLoading = loading;
        CanRetryProvider = retryable;
    }

    //?? channel providers handling
    /// <summary>raised when the player should switch to what's selected</summary>
    public event EventHandler SetSourceChannel;

    /// <summary>raised so the main window can give the players the chosen volume</summary>
    public event EventHandler SetVolume;

    public event EventHandler<string> OsdRequested;

    /// <summary>the picture-in-picture player</summary>
    public MediaItem PIPItem { get; }

    public bool IsPipShown =>
        PIPItem.IsVisible && !IsGuideVisible && !IsRecordingsVisible && SettingsVisibility != Visibility.Visible;

    //?? volume handling
    double _volume;

    public double Volume
    {
        get => _volume;
        set
        {
            if (_volume == value)
                return;

            _volume = value;
            OnPropertyChanged(nameof(Volume));
            // Changing the volume always unmutes.
            IsMuted = false; // turn off mute if user changes volume
            OnSetVolume(new EventArgs());

            // The saved volume is truncated to an int, so 37.8 is saved as 37.
            Properties.Settings.Default.LastVolume = (int)_volume;
            Properties.Settings.Default.Save();
        }
    }

    protected virtual void OnSetVolume(EventArgs e)
    {
        SetVolume?.Invoke(this, e);
    }

    //?? play channel handling
    [ObservableProperty]
    private long _lastTime;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlaybackBusy), nameof(IsPlaybackError))]
    private PlaybackState _playbackState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlaybackMessage))]
    private string _playbackMessage;

    partial void OnIsMutedChanged(bool value)
    {
        OnSetVolume(new EventArgs());
    }

    public bool IsPlaybackBusy =>
        PlaybackState is PlaybackState.Connecting or PlaybackState.Buffering;

    public bool IsPlaybackError => PlaybackState == PlaybackState.Error;

    public bool HasPlaybackMessage => PlaybackMessage != null;

    internal void SetPlaybackState(PlaybackState state, string message)
    {
        PlaybackState = state;
        PlaybackMessage = message;
    }

    //?? streams handling

    M3UStream _prevStream;
    M3UStream _selectedChannelStream;

    public M3UStream SelectedChannelStream
    {
        get => _selectedChannelStream;
        set
        {
            if (_selectedChannelStream == value)
                return;
            if (_selectedChannelStream != null)
            {
                _prevStream = _selectedChannelStream;

                // the channel being left was kept in the list while it played; if it's
                // marked as not playing, it drops out now
                var left = _prevStream;
                // This is queued on the dispatcher rather than called here. DropIfHidden skips
                // whatever _selectedChannelStream holds, and that field still points at the
                // channel being left until the assignment below runs.
                Dispatcher.CurrentDispatcher.BeginInvoke(() => DropIfHidden(left.url));
            }
            _selectedChannelStream = value;
            PlayingRecording = null; // a channel replaces any recording that was playing

            NotifySelectedChannelChanged();
            OnSetSourceChannel(new EventArgs());

            Properties.Settings.Default.LastStream = _selectedChannelStream?.url;
            Properties.Settings.Default.Save();
        }
    }

    public string NowShowingTitle => PlayingRecording?.Title ?? SelectedChannelStream?.channel;

    public string NowShowingSubtitle => PlayingRecording != null
        ? "Recorded " + PlayingRecording.StartedText
        : !string.IsNullOrEmpty(SelectedChannelStream?.GroupText)
            ? SelectedChannelStream.GroupText
            : null;

    void NotifySelectedChannelChanged()
    {
        OnPropertyChanged(nameof(SelectedChannelStream));
        OnPropertyChanged(nameof(NowShowingTitle));
        OnPropertyChanged(nameof(NowShowingSubtitle));
    }

    partial void OnAreFavoritesFilteredChanged(bool value)
    {
        ApplyFilteredChannelStreams();
    }

    partial void OnAreHiddenFilteredChanged(bool _)
    {
        ApplyFilteredChannelStreams();
    }

    protected virtual void OnSetSourceChannel(EventArgs e)
    {
        SetSourceChannel?.Invoke(this, e);
    }

    [RelayCommand]
    public void PlayChannel(M3UStream s)
    {
        SelectedChannelStream = s;
    }

    [RelayCommand]
    public void CloseSettings()
    {
        SaveProviders();
        SettingsVisibility = Visibility.Collapsed; // close settings
    }

    [RelayCommand]
    public void OpenSettings()
    {
        if (SettingsVisibility == Visibility.Visible)
        {
            SettingsVisibility = Visibility.Collapsed; // close settings
        }
        else
        {
            SettingsVisibility = Visibility.Visible; // open settings
            IsGuideVisible = false;
            IsRecordingsVisible = false;
        }
    }

    [RelayCommand]
    public void ClosePIP()
    {
        PIPItem.Stop();
        PIPItem.IsVisible = false;
        Properties.Settings.Default.LastPIPStream = string.Empty;
        Properties.Settings.Default.Save();
    }

    [RelayCommand]
    public void AddPIPItem(M3UStream s)
    {
        // The picture-in-picture player always starts muted.
        PIPItem.Volume = 0;
        PIPItem.Play(s);

        string json = JsonSerializer.Serialize(s);
        Properties.Settings.Default.LastPIPStream = json;
        Properties.Settings.Default.Save();
    }

    [RelayCommand]
    public void SwapPIP()
    {
        // Both streams are captured before AddPIPItem replaces the picture-in-picture stream.
        var pipStream = PIPItem.M3UStream;
        var selectedStream = SelectedChannelStream;
        // Without a main channel there is nothing to move into the picture-in-picture slot, so the
        // swap does nothing.
        if (selectedStream == null) return;
        AddPIPItem(selectedStream);
        if (pipStream != null)
            SelectedChannelStream = pipStream;
    }

    [RelayCommand]
    public void CopyStreamUrl(M3UStream stream)
    {
        if (stream == null) return;
        try
        {
            Clipboard.SetText(stream.url);
            OsdRequested?.Invoke(this, "Stream URL copied");
        }
        catch (ExternalException)
        {
            OsdRequested?.Invoke(this, "Couldn't copy the URL");
        }
    }

    /// <param name="delta">1 is the next channel, -1 the previous one</param>
    /// <remarks>
    /// While a recording plays, steps from the channel that was on before it.
    /// </remarks>
    public void StepChannel(int delta)
    {
        if (FilteredChannelStreams.Count == 0) return;
        // While a recording plays, SelectedChannelStream is null and _prevStream holds the channel
        // that was on before it, so stepping carries on from that channel.
        var current = SelectedChannelStream ?? (PlayingRecording != null ? _prevStream : null);
        var index = current != null ? FilteredChannelStreams.IndexOf(current) : -1;
        if (index < 0)
            // nothing selected: next starts at the first channel, previous at the last
            index = delta > 0 ? -1 : 0;
        var count = FilteredChannelStreams.Count;
        // Indexing with ((index + delta) % count + count) % count keeps the result in range in
        // both directions, because C#'s % of a negative number is negative. With count 5, index 0
        // and delta -1 that is ((-1 % 5) + 5) % 5 = 4, the last channel, and index 4 with delta +1
        // gives 0.
        SelectedChannelStream = FilteredChannelStreams[((index + delta) % count + count) % count];
    }

    [RelayCommand]
    public void NextChannel() => StepChannel(+1);

    [RelayCommand]
    public void PreviousChannel() => StepChannel(-1);

    [RelayCommand]
    public void ToggleMute() => IsMuted = !IsMuted;

    [RelayCommand]
    public void PlayPreviousStream()
    {
        if (_prevStream == null)
            return;
        SelectedChannelStream = _prevStream;
    }

    //?? TV guide
    public bool IsGuideUnlocked => LicenceState.IsLicensed;

    public bool IsGuideGridShown => IsGuideVisible && IsGuideUnlocked;
    public bool IsUnlockShown => IsGuideVisible && !IsGuideUnlocked;

    readonly DispatcherTimer _guideTimer;

    /// <summary>the width of one minute in the guide grid</summary>
    public const double GuideScale = 6;

    [ObservableProperty] private bool _isGuideVisible;

    partial void OnIsGuideVisibleChanged(bool value)
    {
        // Opening the guide closes settings and recordings. Closing it throws away the rows and
        // the search so a later open starts fresh.
        if (value)
        {
            SettingsVisibility = Visibility.Collapsed;
            IsRecordingsVisible = false;
            if (IsGuideUnlocked) BuildGuideGrid();
        }
        else
        {
            _allGuideRows = [];
            GuideRows = [];
            GuideFilterText = string.Empty;
            UnlockMessage = null;
        }

        OnPropertyChanged(nameof(IsPipShown));
        OnPropertyChanged(nameof(IsGuideGridShown));
        OnPropertyChanged(nameof(IsUnlockShown));
    }

    public const string GuidePrice = "$0.99";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand))]
    private bool _isActivating;

    [ObservableProperty] private string _unlockMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateKeyCommand))]
    private string _productKey = "";

    bool CanActivateKey() => !IsActivating && !string.IsNullOrWhiteSpace(ProductKey);

    [RelayCommand(CanExecute = nameof(CanActivateKey))]
    private async Task ActivateKey()
    {
        IsActivating = true;
        UnlockMessage = "Activating…";
        // IsActivating holds the command's CanExecute false until the awaited activation returns,
        // so a second click cannot start another.
        var result = await LicenceState.ActivateAsync(ProductKey);
        IsActivating = false;
        if (!result.Ok)
        {
            UnlockMessage = result.Message;
            return;
        }

        ProductKey = "";
        UnlockMessage = null;
        OnPropertyChanged(nameof(IsGuideUnlocked));
        OnPropertyChanged(nameof(SearchPlaceholder));
        OnPropertyChanged(nameof(IsGuideGridShown));
        OnPropertyChanged(nameof(IsUnlockShown));
        OnPropertyChanged(nameof(GuideStatusText));
        // Only playlists that already have channels get guides loaded now; the rest load theirs
        // when their channels arrive.
        foreach (var p in UserDefinedChannelProviders.Where(p => p.ChannelStreams.Count > 0))
            p.LoadGuideAsync();
        if (IsGuideVisible) BuildGuideGrid();
    }

    [RelayCommand]
    private void UnlockGuide() => IsGuideVisible = true;

    [RelayCommand]
    private static void BuyGuide() => OpenInBrowser("https://tvbrowser.example/buy/");

    [RelayCommand]
    private static void FindKey() => OpenInBrowser("https://tvbrowser.example/key/");

    public string GuideStatusText => IsGuideUnlocked
        ? "Unlocked on this PC."
        : "Locked. Unlock it for $0.99, once, for this PC.";

    [ObservableProperty] private IReadOnlyList<GuideRow> _guideRows = [];
    [ObservableProperty] private IReadOnlyList<GuideTime> _guideTimes = [];

    DateTimeOffset _guideStart;
    IReadOnlyList<GuideRow> _allGuideRows = [];
    [ObservableProperty] private string _guideFilterText = string.Empty;

    partial void OnGuideFilterTextChanged(string value)
    {
        ApplyGuideFilter();
    }

    void BuildGuideGrid()
    {
        var now = DateTimeOffset.Now;
        // on the half hour: the window the listings carry is half-hour aligned
        // at the source, and starting mid-slot would push the now line past its
        // edge by the time the programmes did the same
        _guideStart = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour,
            now.Minute < 30 ? 0 : 30, 0, now.Offset);
        var end = _guideStart + TvGuide.Window;

        var rows = new List<GuideRow>();
        // the channels the list shows, with what's on them inside the window
        foreach (var stream in FilteredChannelStreams)
        {
            if (stream.Schedule == null) continue;
            var cells = new List<GuideCell>();
            foreach (var p in stream.Schedule)
            {
                // Only programmes that overlap [_guideStart, end) are drawn. One that stops
                // exactly at the start, or starts exactly at the end, is left out.
                if (p.Stop <= _guideStart || p.Start >= end) continue;
                // Programmes that cross an edge are clipped, so a cell's left and width never go
                // outside 0..GuideWidth.
                double left = GuideOffset(p.Start < _guideStart ? _guideStart : p.Start);
                double right = GuideOffset(p.Stop > end ? end : p.Stop);
                cells.Add(new GuideCell(stream, p, left, right - left,
                    p.Start <= now && now < p.Stop, true, Scheduler.Find(stream.url, p.Start) != null));
            }

            // A channel with a schedule but nothing inside the window gets no row.
            if (cells.Count > 0) rows.Add(new GuideRow(stream, cells));
        }

        var times = new List<GuideTime>();
        // One time label every 30 minutes from the aligned start, placed 180 units apart (30 ×
        // GuideScale).
        for (var t = _guideStart; t < end; t = t.AddMinutes(30))
            times.Add(new GuideTime(t.LocalDateTime.ToString("t"), GuideOffset(t)));
        GuideTimes = times;
        GuideWidth = GuideOffset(end);
        GuideNowOffset = GuideOffset(now);
        _allGuideRows = rows;
        ApplyGuideFilter();
    }

    public bool IsGuideFiltered => !string.IsNullOrWhiteSpace(GuideFilterText);

    /// <summary>where the first match sits, so the guide can be shown at it and what's at the left edge doesn't take over as it reloads</summary>
    public double GuideFirstMatchOffset { get; private set; }

    [ObservableProperty] private double _guideWidth;

    [ObservableProperty] private double _guideNowOffset;
    [ObservableProperty] private string _guideMessage;

    [RelayCommand]
    private void ClearGuideFilter() => GuideFilterText = string.Empty;

    void ApplyGuideFilter()
    {
        var text = GuideFilterText.Trim();
        var rows = _allGuideRows;
        var firstMatch = 0.0;
        if (text.Length > 0)
        {
            // CurrentCultureIgnoreCase, like everything else that searches in here
            firstMatch = double.MaxValue;
            var matching = new List<GuideRow>();
            foreach (var row in rows)
            {
                if (!row.Cells.Any(c => c.Programme.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
                    continue;
                // the row stays whole; the matching programmes are marked
                var cells = row.Cells.Select(c => c with
                {
                    IsMatch = c.Programme.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                }).ToList();
                firstMatch = Math.Min(firstMatch,
                    cells.Where(c => c.IsMatch).Min(c => c.Left));
                matching.Add(new GuideRow(row.Stream, cells));
            }

            rows = matching;
            // nothing matched: don't scroll anywhere on account of it
            if (rows.Count == 0) firstMatch = 0;
        }

        GuideFirstMatchOffset = firstMatch;
        OnPropertyChanged(nameof(GuideFirstMatchOffset));
        OnPropertyChanged(nameof(IsGuideFiltered));
        GuideRows = rows;
        // The messages are checked in order: no channels at all, rows exist but none match, the
        // guide is still loading, no channel has listings.
        GuideMessage = rows.Count > 0
            ? null
            : FilteredChannelStreams.Count == 0
                ? "No channels to show."
                : _allGuideRows.Count > 0
                    ? $"Nothing called \u201c{text}\u201d is on in the next {TvGuide.Window.TotalHours:0} hours."
                    : UserDefinedChannelProviders.Any(x => x.IsLoadingGuide)
                        ? "Loading the guide…"
                        : "None of these channels has a program guide.";
    }

    void Provider_GuideLoaded(object sender, EventArgs e)
    {
        // an empty guide fills in once listings arrive; a search also matches shows,
        // so the list is filtered again with them
        if (IsGuideVisible && _allGuideRows.Count == 0)
            BuildGuideGrid();
        else if (!string.IsNullOrWhiteSpace(FilterText) && IsGuideUnlocked)
            ApplyFilteredChannelStreams();
    }

    /// <summary>
    /// Minutes after _guideStart times 6. For example, 90 minutes past the start is 540, and times
    /// before the start come out negative.
    /// </summary>
    double GuideOffset(DateTimeOffset time)
        => (time - _guideStart).TotalMinutes * GuideScale;

    void UpdateGuideGrid()
    {
        if (!IsGuideVisible) return;
        var now = DateTimeOffset.Now;
        // Once half an hour has passed since _guideStart, the grid is rebuilt so it moves to the
        // next half hour. Until then only the now line moves.
        if (_allGuideRows.Count == 0 || now - _guideStart >= TimeSpan.FromMinutes(30))
            BuildGuideGrid();
        else GuideNowOffset = GuideOffset(now);
    }

    [RelayCommand]
    private void ToggleGuide() => IsGuideVisible = !IsGuideVisible;

    [RelayCommand]
    private void CloseGuide() => IsGuideVisible = false;

    [RelayCommand]
    private void PlayFromGuide(M3UStream stream)
    {
        if (stream == null) return;
        SelectedChannelStream = stream;
        IsGuideVisible = false;
    }

    /// <summary>raised when the video size setting changes</summary>
    public event EventHandler VideoSizeChanged;

    public sealed record Choice(string Key, string Label);

    public static IReadOnlyList<Choice> VideoSizeChoices { get; } =
    [
        new("Fit", "Fit (black bars)"),
        new("Fill", "Fill (crops the edges)"),
        new("Stretch", "Stretch")
    ];

    public string VideoSize
    {
        get => Choose(VideoSizeChoices, Properties.Settings.Default.VideoSize, "Fit");
        set
        {
            if (VideoSize == value) return;
            Properties.Settings.Default.VideoSize = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(VideoSize));
            OnPropertyChanged(nameof(VideoSizeLabel));
            OnPropertyChanged(nameof(VideoSizeIcon));
            OnPropertyChanged(nameof(VideoSizeToolTip));
            VideoSizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string VideoSizeLabel => VideoSizeChoices.First(c => c.Key == VideoSize).Label;

    public SymbolRegular VideoSizeIcon => VideoSize switch
    {
        "Fill" => SymbolRegular.ZoomFit24,
        "Stretch" => SymbolRegular.ResizeImage24,
        _ => SymbolRegular.AutoFitWidth24
    };

    public string VideoSizeToolTip => $"Video size: {VideoSizeLabel}. Click for the next one (Z)";

    [RelayCommand]
    public void CycleVideoSize()
    {
        var keys = VideoSizeChoices.Select(c => c.Key).ToList();
        // The next size wraps from the last back to the first; an unknown saved key reads as "Fit"
        // through Choose.
        VideoSize = keys[(keys.IndexOf(VideoSize) + 1) % keys.Count];
        OsdRequested?.Invoke(this, VideoSizeLabel);
    }

    public static IReadOnlyList<Choice> ControlsHideChoices { get; } =
    [
        new("Fast", "Fast (after 1 s)"),
        new("Normal", "Normal (after 3 s)"),
        new("Slow", "Slow (after 6 s)")
    ];

    public string ControlsHide
    {
        get => Choose(ControlsHideChoices, Properties.Settings.Default.ControlsHide, "Fast");
        set
        {
            if (ControlsHide == value) return;
            Properties.Settings.Default.ControlsHide = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(ControlsHide));
        }
    }

    public (TimeSpan Hide, TimeSpan Out) ControlsHideTiming => ControlsHide switch
    {
        "Normal" => (TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(0.6)),
        "Slow" => (TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(0.8)),
        _ => (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(0.25))
    };

    static string Choose(IReadOnlyList<Choice> choices, string saved, string fallback)
        => choices.Any(c => c.Key == saved) ? saved : fallback;

    //? the About section
    readonly UpdateCheck _updateCheck = new(Properties.Settings.Default.CheckForUpdates);

    /// <summary>the licence notice, shown until the guide is unlocked</summary>
    public string LicenceNotice { get; } = LicenceState.IsLicensed ? null : LicenceState.Licence.Notice;

    public string VersionText => "TVBrowser " + UpdateCheck.Running.ToString(3);

    public string UpdateText => _updateCheck.State switch
    {
        UpdateCheck.Status.Available => "Version " + _updateCheck.Newest?.ToString(3) + " is available.",
        UpdateCheck.Status.Latest => "Up to date.",
        UpdateCheck.Status.Checking => "Checking for updates…",
        UpdateCheck.Status.Unknown => "Couldn't check for updates.",
        _ => ""
    };

    public bool IsUpdateAvailable => _updateCheck.State == UpdateCheck.Status.Available;

    public bool CheckForUpdates
    {
        get => _updateCheck.Enabled;
        set
        {
            if (_updateCheck.Enabled == value) return;
            _updateCheck.Enabled = value;
            Properties.Settings.Default.CheckForUpdates = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(CheckForUpdates));
        }
    }

    [RelayCommand]
    private void OpenProductPage() => OpenInBrowser(_updateCheck.PageUrl);

    public bool SendCrashReports
    {
        // AutoSend is compared with true, so a null setting reads as off.
        get => CrashReporter.AutoSend == true;
        set
        {
            if (SendCrashReports == value) return;
            CrashReporter.AutoSend = value;
            OnPropertyChanged(nameof(SendCrashReports));
        }
    }

    [ObservableProperty]
    private string _sendLogsText =
        "Send us your recent log with a note about what happened, and we'll take a look.";

    [RelayCommand]
    private async Task SendLogs()
    {
        var (outcome, reportId) = await CrashReporter.SendLogsAsync();
        SendLogsText = outcome switch
        {
            SendLogsOutcome.Sent => $"Thanks! Your logs were sent (report #{reportId}).",
            SendLogsOutcome.Failed
                => "Your logs couldn't be sent right now. Open the log folder and email them to "
                   + "support@tvbrowser.example, or try again later.",
            _ => SendLogsText
        };
        // Sending logs can change AutoSend, so the toggle is read again.
        OnPropertyChanged(nameof(SendCrashReports));
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(AppLog.Folder);
            System.Diagnostics.Process.Start("explorer.exe", AppLog.Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception)
        {
            AppLog.Warn("Couldn't open the log folder: " + e.Message);
        }
    }

    [RelayCommand]
    private static void OpenHelpGuide() => OpenInBrowser(HelpGuideUrl);

    public const string HelpGuideUrl = "https://tvbrowser.example/guide/";
    public const string PrivacyPolicyUrl = "https://tvbrowser.example/privacy/";

    [RelayCommand]
    private static void OpenPrivacyPolicy() => OpenInBrowser(PrivacyPolicyUrl);

    [RelayCommand]
    private static void OpenNotices() => OpenInstalled("THIRD-PARTY-NOTICES.txt",
        "https://tvbrowser.example/");

    [RelayCommand]
    private static void OpenLicense() => OpenInstalled("LICENSE.txt",
        "https://tvbrowser.example/license/");

    /// <summary>the copy that shipped with the build, never a guess at where the source is on this machine;
    /// the site's copy when a build shipped without it</summary>
    static void OpenInstalled(string name, string webCopy)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name);
        // A missing file falls back to the website's copy, so the button always opens something.
        if (!File.Exists(path))
        {
            // shouldn't happen — publish copies both — but the About button should still do something
            AppLog.Warn($"{name} is missing beside the exe; opening the website's copy");
            OpenInBrowser(webCopy);
            return;
        }
        OpenInBrowser(path);
    }

    static void OpenInBrowser(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn($"Couldn't open {url}: {e.Message}");
        }
    }

    //? language filter
    private async Task LoadLanguagesAsync()
    {
        // the kept copy first, then a fresh one when there's none or it's out of date
        var kept = await LanguageIndex.LoadKeptAsync();
        if (kept != null) UseLanguages(kept);
        // The download runs when nothing was kept or the kept copy is out of date. A kept copy
        // that is still fresh avoids the network.
        if (_languageIndex == null || !LanguageIndex.IsKeptFresh)
        {
            var fresh = await LanguageIndex.DownloadAsync();
            if (fresh != null) UseLanguages(fresh);
        }
    }

    void UseLanguages(LanguageIndex index)
    {
        _languageIndex = index;
        // system lists have no url to look up; everything else is measured by address, so a
        // provider that's already listed when this lands still gets it
        foreach (var p in ChannelProviders.Where(p => !p.Url.StartsWith("#System")))
            p.ApplyLanguages(index);
        UpdateCategories();
        ApplyFilteredChannelStreams();
    }

    LanguageIndex _languageIndex;

    void ApplyLanguagesTo(M3UStation provider)
    {
        // Before the language index has arrived this does nothing; UseLanguages applies the index
        // to the listed providers once it comes.
        if (_languageIndex != null) provider.ApplyLanguages(_languageIndex);
    }

    IEnumerable<M3UStation> TickedPlaylists =>
        UserDefinedChannelProviders.Where(p => Providers.Active?.Contains(p.Url) != false);

    void UpdateProviderChoices()
    {
        // a playlist still loading reads "(loading…)" next to its name, so ticking one before it lands
        // reads as what it is
        Providers.UpdateLabeled(UserDefinedChannelProviders.OrderBy(p => p.Name, Comparer<string>.Create(StrCmpLogicalW))
            .Select(p => (p.Url,
                p.Name,
                p.IsLoading ? $"{p.Name} (loading…)" :
                p.LoadError != null ? $"{p.Name} (couldn't load)" : $"{p.Name} ({p.ChannelStreams.Count:N0})")));
    }

    void RebuildList()
    {
        // a channel in more than one ticked playlist is listed once
        var seen = new HashSet<string>();
        _allProvider.ChannelStreams.Clear();
        foreach (var p in TickedPlaylists)
        foreach (var c in p.ChannelStreams)
            if (seen.Add(c.url))
                _allProvider.ChannelStreams.Add(c);
    }

    void PlaylistsChanged()
    {
        RebuildList();
        // This must run after RebuildList so Current searches the new list, and before filtering
        // so Keep points at an object that is in the list.
        FollowReplacedChannels();
        UpdateCategories();
        ApplyFilteredChannelStreams();
        RestoreLastStream();
    }

    /// <summary>
    /// A refresh can replace a channel's object with a new one for the same URL, leaving the old object
    /// selected but out of the list. Switches the selection, and the previous channel, to the object the
    /// list holds now.
    /// </summary>
    void FollowReplacedChannels()
    {
        if (_selectedChannelStream is { } selected && Current(selected) is { } replacement)
        {
            // The field is written directly instead of through SelectedChannelStream. That keeps
            // the player from restarting, keeps _prevStream from being overwritten and keeps
            // LastStream from being saved again for the same URL.
            _selectedChannelStream = replacement;
            NotifySelectedChannelChanged();
        }

        if (_prevStream is { } earlier && Current(earlier) is { } fresh)
            _prevStream = fresh;
    }

    /// <summary>the list's object for a stream's URL; null when the stream is already the list's own</summary>
    M3UStream Current(M3UStream stream)
    {
        M3UStream sameUrl = null;
        foreach (var c in _allProvider.ChannelStreams)
        {
            // Finding the exact instance wins over an earlier entry with the same URL. Returning
            // null means the caller keeps the selection as it is.
            if (c == stream) return null; // is the list's instance: already where it needs to be
            if (sameUrl == null && c.url == stream.url) sameUrl = c;
        }

        return sameUrl;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoadingProviders))]
    private string _providersLoadingText;

    public bool IsLoadingProviders => ProvidersLoadingText != null;

    void SaveProviders()
    {
        string json = JsonSerializer.Serialize(UserDefinedChannelProviders.ToList());
        Properties.Settings.Default.Providers = json;
        Properties.Settings.Default.Save();
    }

    internal static List<M3UStation> DefaultProviders() =>
    [
        new()
        {
            Name = "IPTV Org",
            Url = "https://iptv-org.github.io/iptv/index.m3u"
        },
        new()
        {
            Name = "Samsung TV Plus",
            Url = M3UStation.SamsungPlaylist
        },
        new()
        {
            Name = "XUMO",
            Url = "https://www.apsattv.com/xumo.m3u"
        },
        new()
        {
            Name = "Local Now",
            Url = "https://www.apsattv.com/localnow.m3u"
        },
        new()
        {
            Name = "LG Channels",
            Url = "https://www.apsattv.com/lg.m3u"
        },
        new()
        {
            Name = "The Roku Channel",
            Url = "https://www.apsattv.com/rok.m3u"
        },
        new()
        {
            Name = "Vizio TV",
            Url = "https://www.apsattv.com/vizio.m3u"
        },
        new()
        {
            Name = "Pluto",
            Url = "https://raw.githubusercontent.com/iptv-org/iptv/refs/heads/master/streams/us_pluto.m3u"
        }
    ];

    /// <summary>
    /// Saved settings that fail to parse (a corrupt installation) give null
    /// instead of throwing <see cref="JsonException"/> and leaving a blank window.
    /// </summary>
    internal static T TryDeserialize<T>(string json) where T : class
    {
        // Empty or blank settings give null without trying to parse.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    [RelayCommand]
    private void RestoreDefaultProviders()
    {
        UserDefinedChannelProviders.Clear();
        foreach (var p in DefaultProviders()) UserDefinedChannelProviders.Add(p);
        SaveProviders();
        GetProviders();
    }

    async void GetProviders()
    {
        // a newer load abandons this one midway
        int generation = ++_loadGeneration;
        //? ensure these lists are reset
        UserDefinedChannelProviders.Clear();
        ChannelProviders.Clear();
        _allProvider.ChannelStreams.Clear();
        _favoritesProvider.ChannelStreams.Clear();
        _hiddenProvider.ChannelStreams.Clear();

        _selectedProvider = _allProvider; // set default selected provider
        OnPropertyChanged(nameof(SelectedProvider)); // raise property changed event

        // an earlier version kept a last provider across restarts; a saved
        // legacy value no longer has a provider to map to, so it's cleared.
        if (Properties.Settings.Default.LastProvider == "Favorites")
            AreFavoritesFiltered = true; // but keep the favorites choice itself
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastProvider))
        {
            Properties.Settings.Default.LastProvider = string.Empty;
            Properties.Settings.Default.Save();
        }

        // Settings that are missing or corrupt fall back to the default playlists.
        List<M3UStation> data = TryDeserialize<List<M3UStation>>(M3UStation.MovePlaylists(Properties.Settings.Default.Providers)) ??
                                DefaultProviders();
        foreach (var c in data)
        {
            c.GuideLoaded += Provider_GuideLoaded;
            UserDefinedChannelProviders.Add(c);
        }

        UpdateCategories();
        // This shows the empty or loading state at once, before any awaited load returns.
        ApplyFilteredChannelStreams(); // start empty before the kept lists load

        // previous run's lists first: a playlist that fails to load still comes back with what it had
        // before; they're taken in the playlists' order
        var keptLoads = data.Select(x => x.LoadKeptAsync()).ToList();
        bool anyKept = false;
        for (int i = 0; i < data.Count; i++)
        {
            bool kept = await keptLoads[i];
            // A later GetProviders has cleared and refilled the lists, so going on here would mix
            // this run's playlists into the newer run's.
            if (generation != _loadGeneration) return; // the user reloaded while awaiting disk IO
            if (!kept) continue;
            anyKept = true;
            InsertProvider(data[i]);
            ApplyLanguagesTo(data[i]);
        }

        if (anyKept)
        {
            MergeAllIntoSystemStations();
            UpdateProviderChoices();
            PlaylistsChanged();
        }

        // every network load runs at once rather than one after the next, so a slow playlist doesn't hold
        // up the ones behind it; the results are still taken in the playlists' order.
        var loads = data.Select(x => x.GetStreamListAsync()).ToList();

        // the provider menu is rebuilt as each arrives, so a playlist the user
        // ticked before it has finished loading shows what it holds
        UpdateProviderChoices();
        for (int i = 0; i < data.Count; i++)
        {
            var p = data[i];
            ProvidersLoadingText = anyKept
                ? $"Updating playlists… {i + 1} of {data.Count} ({p.Name})"
                : $"Loading providers… {i + 1} of {data.Count} ({p.Name})";
            UpdateChannelListStatus();

            bool ok = await loads[i];
            if (generation != _loadGeneration) return; // the user reloaded while awaiting the network
            // a playlist that failed is still listed, so it can be retried
            if (!ChannelProviders.Contains(p)) InsertProvider(p);
            UpdateProviderChoices();
            if (!ok) continue;

            ApplyLanguagesTo(p);
            MergeAllIntoSystemStations();
            // Merging the favorites and hidden lists happens for each playlist, but rebuilding the
            // combined list is debounced. Each success pushes the 400 ms timer back, so
            // PlaylistsChanged runs once after a burst of loads instead of once per playlist.
            ScheduleSystemStationRefresh();
        }

        ProvidersLoadingText = null;
        // The final PlaylistsChanged below covers everything, so a pending debounced rebuild would
        // only do the same work again.
        _systemStationRefresh?.Stop();
        PlaylistsChanged();

        // Nothing was restored as the last stream. The player is still told to switch to what is
        // selected, and here that is nothing.
        if (_selectedChannelStream == null) // if no channel is selected, set the first channel as selected
            OnSetSourceChannel(EventArgs.Empty);
    }

    DispatcherTimer _systemStationRefresh;

    /// <summary>the combined lists are read by everything downstream; rebuilding them per playlist made a
    /// hundred-playlist load quadratic and saw several whole lists pass through at once, which is what
    /// let memory climb to gigabytes</summary>
    void ScheduleSystemStationRefresh()
    {
        if (_systemStationRefresh == null)
        {
            _systemStationRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _systemStationRefresh.Tick += (_, _) =>
            {
                // The timer fires only once per burst; it is started again by the next
                // ScheduleSystemStationRefresh.
                _systemStationRefresh.Stop();
                PlaylistsChanged();
            };
        }

        // Stopping before starting resets the countdown, which is what makes this a debounce: the
        // tick fires 400 ms after the last call.
        _systemStationRefresh.Stop();
        _systemStationRefresh.Start();
    }

    /// <summary>sorted as they're inserted, so playlists land in place instead of in whatever order they finished loading</summary>
    void InsertProvider(M3UStation provider)
    {
        // natural ordering, so Series 2 sorts before Series 10
        int index = ChannelProviders.Count;
        for (int i = 0; i < ChannelProviders.Count; i++)
        {
            // Inserting before the first name that sorts after it places ties after existing equal
            // names, so the list stays sorted whatever order loads finish in.
            if (StrCmpLogicalW(provider.Name, ChannelProviders[i].Name) < 0)
            {
                index = i;
                break;
            }
        }

        ChannelProviders.Insert(index, provider);
    }

    /// <summary>selects the channel that was last watched, once its playlist has loaded</summary>
    void RestoreLastStream()
    {
        if (_selectedChannelStream != null || _selectedProvider == null)
            return;
        // This only fills an empty selection, so a channel the viewer has already picked is never
        // replaced when playlists reload.
        var last = Properties.Settings.Default.LastStream;
        if (string.IsNullOrEmpty(last))
            return;
        var stream =
            _selectedProvider.ChannelStreams.FirstOrDefault(x => x.url == last);

        // if there's no stream, return
        if (stream == null)
            return;

        // otherwise, set the selected channel
        _selectedChannelStream = stream;
        NotifySelectedChannelChanged();
        OnSetSourceChannel(EventArgs.Empty);
    }

    /// <summary>marks one provider's channels as favorite or hidden and adds them to those lists,
    /// each URL once</summary>
    void MergeIntoSystemStations(M3UStation provider, HashSet<string> allUrls)
    {
        foreach (var c in provider.ChannelStreams)
        {
            ApplySavedFlags(c);
            // Flags are set on every copy, but each URL enters the favorites and hidden lists only
            // once, and allUrls is shared across providers.
            if (!allUrls.Add(c.url)) continue; // channels available on multiple sources
            if (c.IsFavorite) _favoritesProvider.ChannelStreams.Add(c);
            if (c.IsHidden) _hiddenProvider.ChannelStreams.Add(c);
        }
    }

    void MergeAllIntoSystemStations()
    {
        // Both lists are rebuilt from nothing, so favorites that were removed or playlists that
        // were deleted do not linger.
        _favoritesProvider.ChannelStreams.Clear();
        _hiddenProvider.ChannelStreams.Clear();
        var allUrls = new HashSet<string>();
        // Only providers that are both configured and have been inserted take part, so one that
        // has not finished loading adds nothing yet.
        foreach (var p in UserDefinedChannelProviders.Where(ChannelProviders.Contains))
            MergeIntoSystemStations(p, allUrls);
    }

    [RelayCommand]
    private async Task ReloadSelectedProvider()
    {
        // one really can fail while the others worked, and then "Reload" is the one
        // button offered — it retries what failed
        var failed = TickedPlaylists.Where(p => p.LoadError != null && !p.IsLoading).ToList();
        if (failed.Count == 0) return;

        // a reload that's still in flight when the playlists are loaded again must not carry on filling
        // in behind it — the same check GetProviders uses
        int generation = _loadGeneration;
        var loads = failed.Select(x => x.GetStreamListAsync()).ToList();
        UpdateProviderChoices();
        UpdateChannelListStatus();
        await Task.WhenAll(loads);
        if (generation != _loadGeneration) return;

        // Seeding the set with the URLs already in the favorites and hidden lists stops a retried
        // playlist from adding a channel to them a second time.
        var allUrls = new HashSet<string>(_favoritesProvider.ChannelStreams.Concat(_hiddenProvider.ChannelStreams)
            .Select(x => x.url));
        foreach (var p in failed)
        {
            ApplyLanguagesTo(p);
            MergeIntoSystemStations(p, allUrls);
            if (!ChannelProviders.Contains(p)) InsertProvider(p);
        }

        UpdateProviderChoices();
        PlaylistsChanged();
    }

    void ApplySavedFlags(M3UStream c)
    {
        // Saved flags are keyed by channel name and health by URL, so two entries with the same
        // name share a favorite even when their addresses differ.
        c.IsFavorite = FavoritesData.Contains(c.channel);
        c.IsHidden = HiddenData.Contains(c.channel);
        c.FailedStarts = Health.FailuresFor(c.url);
        c.FailedOnCheck = Health.OnlyChecksFailed(c.url);
    }

    //?? ADD PROVIDER stuff
    [ObservableProperty]
    private string _addProviderUrl = string.Empty;

    [ObservableProperty]
    private string _addProviderName = string.Empty;

    [RelayCommand]
    private async Task AddProvider()
    {
        if (!string.IsNullOrWhiteSpace(AddProviderName) && !string.IsNullOrWhiteSpace(AddProviderUrl))
        {
            var c = new M3UStation
            {
                Name = AddProviderName.Trim(),
                Url = M3UStation.MovePlaylists(AddProviderUrl.Trim())
            };
            c.GuideLoaded += Provider_GuideLoaded;

            UserDefinedChannelProviders.Add(c);
            SaveProviders();
            //? reset the input box
            AddProviderName = string.Empty;
            AddProviderUrl = string.Empty;

            // new playlists start ticked
            Providers.Include(c.Url);
            UpdateProviderChoices();

            // After the await the playlist is merged and inserted even if the load failed, so it
            // stays listed and can be retried.
            await c.GetStreamListAsync();
            ApplyLanguagesTo(c);
            MergeIntoSystemStations(c,
                new HashSet<string>(_favoritesProvider.ChannelStreams.Concat(_hiddenProvider.ChannelStreams)
                    .Select(x => x.url)));
            InsertProvider(c);
            UpdateProviderChoices();
            PlaylistsChanged();
        }
    }

    [RelayCommand]
    private void DeleteProvider(M3UStation s)
    {
        UserDefinedChannelProviders.Remove(s);
        ChannelProviders.Remove(s);
        // its storage goes with it, and the guide it had left in memory does too
        s.ForgetKept();
        // its favorites and hidden channels leave those lists with it
        MergeAllIntoSystemStations();
        SaveProviders();
        UpdateProviderChoices();
        PlaylistsChanged();
    }

    #region Recordings

    public string RecordingsFolderText => $"Recordings are saved in {Recorder.Folder}.";
    public string RecordingsFolder => Recorder.Folder;

    public bool HasNoRecordings => Recordings.Count == 0;

    public ObservableCollection<RecordingFile> Recordings { get; } = [];

    /// <summary>gives each saved file its length; the window wires it up, which keeps
    /// the model free of ffmpeg and its paths</summary>
    public Func<string, Task<TimeSpan?>> ReadLength { get; set; }

    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private string _recordingText;
    [ObservableProperty] private bool _isRecordingsVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlayingRecording), nameof(NowShowingTitle), nameof(NowShowingSubtitle))]
    private RecordingFile _playingRecording;

    [ObservableProperty] private string _playbackTimeText;

    /// <summary>the recording that has just finished, offered until it's dismissed</summary>
    [ObservableProperty] private RecordingFile _savedRecording;

    partial void OnIsRecordingsVisibleChanged(bool value)
    {
        // Opening recordings closes settings and the guide. The guide's handler closes recordings
        // in turn, so at most one of these panels is open at a time.
        if (value)
        {
            SettingsVisibility = Visibility.Collapsed;
            IsGuideVisible = false;
            LoadRecordings();
        }

        OnPropertyChanged(nameof(IsPipShown));
    }

    [RelayCommand]
    private void ToggleRecordings() => IsRecordingsVisible = !IsRecordingsVisible;

    [RelayCommand]
    private void CloseRecordings() => IsRecordingsVisible = false;

    internal async void LoadRecordings()
    {
        Recordings.Clear();
        try
        {
            if (Directory.Exists(Recorder.Folder))
            {
                // a recording that's still going isn't offered for playback until it's done
                foreach (var file in Directory.EnumerateFiles(Recorder.Folder)
                             .Where(f =>
                                 f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                                 f.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                             .Where(f => !Recorder.IsInUse(f))
                             .OrderByDescending(File.GetLastWriteTime)
                             .Select(f => new RecordingFile(f))
                             .ToList())
                    Recordings.Add(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // no recordings to show
        }

        OnPropertyChanged(nameof(HasNoRecordings));

        // reading each file's length takes a moment apiece and can fail, so it fills in
        // as it comes rather than holding the list up
        foreach (var file in Recordings.ToList())
        {
            // ReadLength is checked on every pass because the window can set it after loading has
            // started; while it is unset, lengths stay empty.
            if (ReadLength == null) break;
            var length = await ReadLength(file.Path);
            if (length is { } time) file.LengthText = RecordingFile.FormatLength(time);
        }
    }

    public bool IsPlayingRecording => PlayingRecording != null;

    [RelayCommand]
    private void PlayRecording(RecordingFile recording)
    {
        if (recording == null) return;
        if (!File.Exists(recording.Path))
        {
            OsdRequested?.Invoke(this, "That recording isn't there any more");
            return;
        }

        IsRecordingsVisible = false;
        SavedRecording = null;
        // the channel that was on is kept, so stepping or going back returns to it
        if (_selectedChannelStream != null)
        {
            _prevStream = _selectedChannelStream;
            _selectedChannelStream = null;
            NotifySelectedChannelChanged();
        }

        PlayingRecording = recording;
        OnSetSourceChannel(EventArgs.Empty);
    }

    /// <summary>raised when the viewer moves the position slider of a recording</summary>
    public event EventHandler<double> SeekRequested;

    double _playbackPosition;
    bool _showingPosition;

    public double PlaybackPosition
    {
        get => _playbackPosition;
        set
        {
            // SetProperty is true only when the value changed. Moves made by ShowPlaybackPosition
            // are not sent on as seeks.
            if (SetProperty(ref _playbackPosition, value) && !_showingPosition)
                SeekRequested?.Invoke(this, value);
        }
    }

    /// <summary>shows where the player is without that counting as a seek</summary>
    internal void ShowPlaybackPosition(double position, string text)
    {
        // The flag is set only around this assignment, so the setter can tell the player's report
        // from a move the viewer made.
        _showingPosition = true;
        PlaybackPosition = position;
        _showingPosition = false;
        PlaybackTimeText = text;
    }

    [RelayCommand]
    private void DismissSavedRecording() => SavedRecording = null;

    [RelayCommand]
    private static void ShowRecordingInFolder(RecordingFile recording)
    {
        if (recording == null) return;
        try
        {
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + recording.Path + "\"");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // nothing to show it with
        }
    }

    [RelayCommand]
    private async Task DeleteRecording(RecordingFile recording)
    {
        if (recording == null) return;
        // the player lets go of the file first
        if (PlayingRecording?.Path == recording.Path)
        {
            if (_prevStream != null)
                SelectedChannelStream = _prevStream;
            else
            {
                PlayingRecording = null;
                OnSetSourceChannel(EventArgs.Empty);
            }
        }

        // the file can stay locked for a moment after playback stops
        bool deleted = false;
        // Up to ten tries 400 ms apart, about 3.6 s in all. A file that is already gone counts as
        // deleted.
        for (int attempt = 0; attempt < 10 && !deleted; attempt++)
        {
            if (attempt > 0) await Task.Delay(400);
            deleted = !File.Exists(recording.Path) || RecycleBin.Send(recording.Path);
        }

        if (!deleted)
        {
            OsdRequested?.Invoke(this, "Couldn't delete that recording");
            return;
        }

        Recordings.Remove(recording);
        if (SavedRecording?.Path == recording.Path) SavedRecording = null;
        OnPropertyChanged(nameof(HasNoRecordings));
        OsdRequested?.Invoke(this, "Moved to the Recycle Bin");
    }

    [RelayCommand]
    private static void OpenRecordingsFolder()
    {
        try
        {
            Directory.CreateDirectory(Recorder.Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        OpenInBrowser(Recorder.Folder);
    }

    #region Programme guide selection

    public RecordingScheduler Scheduler { get; }

    public bool HasScheduledRecordings => Scheduler.Items.Count > 0;

    public string ScheduledRecordingText => Scheduler.ActiveText;

    [RelayCommand]
    private void ToggleScheduledRecording(GuideCell cell)
    {
        if (cell == null || !IsGuideUnlocked) return;
        var existing = Scheduler.Find(cell.Stream.url, cell.Programme.Start);
        if (existing != null)
        {
            Scheduler.Cancel(existing);
            OsdRequested?.Invoke(this, $"Won't record {cell.Programme.Title}");
            return;
        }

        var declined = Scheduler.Add(cell.Stream, cell.Programme);
        if (declined != null)
        {
            OsdRequested?.Invoke(this, declined);
            return;
        }

        OsdRequested?.Invoke(this, cell.Programme.Start <= DateTimeOffset.Now
            ? $"Recording {cell.Programme.Title}"
            : $"Will record {cell.Programme.Title} at {cell.Programme.Start.LocalDateTime:t}");
    }

    [RelayCommand]
    private void CancelScheduledRecording(ScheduledRecording item)
    {
        if (item == null) return;
        Scheduler.Cancel(item);
        OsdRequested?.Invoke(this,
            item.IsRecording ? $"Stopped recording {item.Title}" : $"Won't record {item.Title}");
    }
    #endregion

    #endregion

    #region Availability on your network

    public TvShare TvShare { get; }

    TvShare MakeTvShare()
    {
        var share = new TvShare(Dispatcher.CurrentDispatcher, TvLineup, FindTvChannel);
        share.Changed += (_, _) => NotifyTvShare();
        // what's on follows the channel being watched
        PropertyChanged += (_, e) =>
        {
            // The handler is attached to this view model's own PropertyChanged, so the restream
            // follows every selection change, including the ones FollowReplacedChannels raises.
            if (e.PropertyName == nameof(SelectedChannelStream)) share.Restream.SetChannel(SelectedChannelStream);
        };
        return share;
    }

    /// <summary>whether the lineup and the guide are published at all</summary>
    public bool ShareWithTv
    {
        get => Properties.Settings.Default.TvShare;
        set
        {
            if (ShareWithTv == value) return;
            Properties.Settings.Default.TvShare = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(ShareWithTv));
            UpdateTvShare();
        }
    }

    public static IReadOnlyList<Choice> TvShareChannelChoices { get; } =
    [
        new("Favorites", "Favorites"),
        new("List", "The channel list, as ticked")
    ];

    /// <summary>which channels go out: the favorites, or whatever the list is showing after its filters</summary>
    public string TvShareChannels
    {
        get => Choose(TvShareChannelChoices, Properties.Settings.Default.TvShareChannels, "Favorites");
        set
        {
            if (TvShareChannels == value) return;
            Properties.Settings.Default.TvShareChannels = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(TvShareChannels));
            NotifyTvShare();
        }
    }

    /// <summary>whether the sharing carries on while the window is in the tray</summary>
    public bool TvShareInTray
    {
        get => Properties.Settings.Default.TvShareInTray;
        set
        {
            if (TvShareInTray == value) return;
            Properties.Settings.Default.TvShareInTray = value;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(TvShareInTray));
        }
    }

    /// <summary>the sharing port as typed; only a valid port is saved, so a half-typed number
    /// doesn't throw the port away</summary>
    public string TvSharePortText
    {
        get => Properties.Settings.Default.TvSharePort.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Ports below 1024 and values that do not parse are ignored, while the text still
            // raises a change so the box re-reads the saved port.
            if (int.TryParse(value, out var port) && port is >= 1024 and <= 65535 &&
                port != Properties.Settings.Default.TvSharePort)
            {
                Properties.Settings.Default.TvSharePort = port;
                Properties.Settings.Default.Save();
                UpdateTvShare();
            }

            OnPropertyChanged(nameof(TvSharePortText));
        }
    }

    /// <summary>starts or stops the sharing to follow the setting and whether it may run now;
    /// called whenever one of them changes</summary>
    public void UpdateTvShare(bool windowOpen = true)
    {
        var saved = Properties.Settings.Default.TvSharePort;
        // A saved value outside 1024..65535 falls back to 8095.
        var port = saved is >= 1024 and <= 65535 ? saved : 8095;
        TvShare.Update(ShareWithTv && windowOpen, port);
        NotifyTvShare();
    }

    void NotifyTvShare()
    {
        OnPropertyChanged(nameof(TvShareStatus));
        OnPropertyChanged(nameof(IsTvShareRunning));
        OnPropertyChanged(nameof(TvSharePlaylistUrl));
        OnPropertyChanged(nameof(TvShareGuideUrl));
        OnPropertyChanged(nameof(TvShareNowUrl));
    }

    public bool IsTvShareRunning => TvShare.IsRunning;

    public string TvShareStatus
    {
        get
        {
            if (!ShareWithTv) return "Off. Turn it on to watch these channels on a TV with Jellyfin or an IPTV app.";
            if (TvShare.Error is {} error) return error;
            // Share is on but not running; UpdateTvShare passes windowOpen false while the window
            // is in the tray.
            if (!TvShare.IsRunning) return "Not running while TVBrowser is in the tray.";
            var count = TvLineup().Count;
            var kind = TvShareChannels == "Favorites" ? "favorite" : "channel";
            return count == 1 ? $"Sharing 1 {kind}, and what's on TVBrowser." : $"Sharing {count:N0} {kind}s, and what's on TVBrowser.";
        }
    }

    /// <summary>
    /// With sharing stopped the base is null and each URL below comes out as its path alone, for
    /// example "/guide.xml".
    /// </summary>
    string TvShareBase => !TvShare.IsRunning
        ? null
        : $"http://{TvShare.LocalAddresses().FirstOrDefault() ?? "localhost"}:{TvShare.Port}";

    public string TvSharePlaylistUrl => TvShareBase + "/tvbrowser.m3u";
    public string TvShareGuideUrl => TvShareBase + "/guide.xml";
    public string TvShareNowUrl => TvShareBase + "/now.ts";

    [RelayCommand]
    private void CopyTvShareUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            Clipboard.SetText(url);
            OsdRequested?.Invoke(this, "Address copied");
        }
        catch (ExternalException)
        {
            OsdRequested?.Invoke(this, "Couldn't copy the address");
        }
    }

    /// <summary>the channels shared: the favorites, or the list as its filters leave it, each URL once
    /// and sorted by name</summary>
    IReadOnlyList<TvShare.Channel> TvLineup()
    {
        var favorites = TvShareChannels == "Favorites";
        // hidden channels are left out of both, since someone plugging the set into a media server
        // wants what they use, not what they've set aside
        var options = new ChannelFilterOptions
        {
            LeaveOutHidden = true,
            Categories = favorites ? null : Categories.Active,
            Countries = favorites ? null : Countries.Active,
            Languages = favorites ? null : Languages.Active,
            HideAfterFailures = HideNotPlaying ? HideAfterFailures : null
        };
        var streams = favorites ? _favoritesProvider.ChannelStreams : _allProvider.ChannelStreams;
        // DistinctBy keeps the first stream for each URL, so one channel listed in several
        // playlists is shared once.
        return streams.Where(c => ChannelFilter.Matches(c, options)).DistinctBy(c => c.url)
            .OrderBy(c => c.channel, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToTvChannel).ToList();
    }

    // what the shared playlist and guide say about one channel
    static TvShare.Channel ToTvChannel(M3UStream s) =>
        new(TvShare.KeyOf(s.url), s.channel, s.url, s.logo, s.group, s.userAgent, s.referrer, s.Schedule);

    Dictionary<string, M3UStream> _tvKeys = new();
    DateTime _tvKeysBuilt = DateTime.MinValue;

    TvShare.Channel FindTvChannel(string key)
    {
        if (!_tvKeys.TryGetValue(key, out var found))
        {
            // the set asks again and again for what it's just played, so an unknown key
            // rebuilds the index at most every ten seconds
            if (DateTime.UtcNow - _tvKeysBuilt < TimeSpan.FromSeconds(10)) return null;
            _tvKeysBuilt = DateTime.UtcNow;
            _tvKeys = new Dictionary<string, M3UStream>();
            foreach (var c in UserDefinedChannelProviders.SelectMany(p => p.ChannelStreams))
                _tvKeys.TryAdd(TvShare.KeyOf(c.url), c);
            if (!_tvKeys.TryGetValue(key, out found)) return null;
        }

        return ToTvChannel(found);
    }

    #endregion
}
