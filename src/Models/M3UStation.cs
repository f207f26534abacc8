using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Collections.ObjectModel;
using BravoTra.Diagnostics;
using TVBrowser.Licensing;
using TVBrowser.Utility;

namespace TVBrowser.Models;

public partial class M3UStation : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _url = string.Empty;

    [ObservableProperty]
    private bool _isEnabled = true;

    [JsonIgnore] public ObservableCollection<M3UStream> ChannelStreams { get; set; } = [];

    /// The guide address the playlist's header names, when it names one.
    [JsonIgnore] public string? PlaylistGuideUrl { get; private set; }

    internal const string SamsungPlaylist =
        "https://raw.githubusercontent.com/streamkeeper/samsungtvplus/main/output/samsung_tvplus.m3u";
    private const string SamsungPlaylistKey =
        "raw.githubusercontent.com/streamkeeper/samsungtvplus/main/output/samsung_tvplus.m3u";
    private const string SamsungGuide = "https://guides.example/SamsungTVPlus/us.xml.gz";
    private const string RokuGuide = "https://guides.example/Roku/all.xml.gz";
    private const string PlutoGuide = "https://guides.example/PlutoTV/us.xml.gz";
    private const string XumoGuide =
        "https://raw.githubusercontent.com/streamkeeper/xumo-playlist-generator/main/playlists/xumo_epg.xml.gz";
    private const string LocalNowGuide =
        "https://raw.githubusercontent.com/streamkeeper/localnow-playlist-generator/main/epg.xml";
    private const string LgGuide =
        "https://raw.githubusercontent.com/streamkeeper/lg-playlist-generator/main/lg_channels_us.xml";

    private static readonly Regex ExtinfAttribute = new(@"([\w-]+)=""([^""]*)""", RegexOptions.Compiled);

    // Playlist hosts that have moved, keyed by the old host. Providers
    // occasionally retire an address without warning, and a stale link dies
    // even when the stream behind it is fine, so a relocated stream is lifted
    // onto its new home as the playlist is read rather than left to fail.
    internal static readonly IReadOnlyDictionary<string, string> MovedStreamHosts =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["aka-live491.delivery.roku.com"] = "aka-live1050.delivery.roku.com",
        };

    /// <summary>
    /// Playlist addresses that have moved. Adding one on a new PC connects to a
    /// page that no longer exists, so its address is quietly looked up here.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> MovedPlaylists =
        new Dictionary<string, string>
        {
            ["https://apsattv.com/ssungusa.m3u"] = SamsungPlaylist,
            ["https://www.apsattv.com/ssungusa.m3u"] = SamsungPlaylist,
        };

    /// Where known playlists keep their guide, in priority order: the guide
    /// dedicated to the service first, then the other service guides that
    /// may carry its channels.
    private static readonly Dictionary<string, string[]> KnownGuides =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [SamsungPlaylistKey] = [SamsungGuide],
            ["apsattv.com/rok.m3u"] = [RokuGuide],
            ["raw.githubusercontent.com/iptv-org/iptv/refs/heads/master/streams/us_pluto.m3u"] =
                [PlutoGuide],
            ["apsattv.com/xumo.m3u"] = [XumoGuide],
            ["apsattv.com/localnow.m3u"] = [LocalNowGuide],
            ["apsattv.com/lg.m3u"] =
            [
                LgGuide, SamsungGuide, RokuGuide, PlutoGuide, XumoGuide,
                LocalNowGuide,
            ],
            ["apsattv.com/vizio.m3u"] =
            [
                RokuGuide, SamsungGuide, LgGuide, PlutoGuide, XumoGuide,
                LocalNowGuide,
            ],
            ["apsattv.com/distro.m3u"] =
            [
                RokuGuide, SamsungGuide, PlutoGuide, XumoGuide, LocalNowGuide,
                LgGuide,
            ],
            // A worldwide feed: only its US channels are matched against
            // these US guides.
            ["iptv-org.github.io/iptv/index.m3u"] =
            [
                PlutoGuide, SamsungGuide, RokuGuide, XumoGuide, LocalNowGuide,
                LgGuide,
            ],
        };

    /// Playlists whose channels each carry their own country in their id.
    private static readonly HashSet<string> WorldwidePlaylists =
        new(StringComparer.OrdinalIgnoreCase) { "iptv-org.github.io/iptv/index.m3u" };

    /// A channel id under which a feed sorts it by country: its channel code,
    /// a dot, two letters, and an optional subdivision after an @.
    private static readonly Regex IptvOrgId =
        new(@"^[A-Za-z0-9]+\.([a-z]{2})(?:@(\w*))?$", RegexOptions.Compiled);

    /// Playlists that carry only US channels.
    private static readonly HashSet<string> UsPlaylists =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "apsattv.com/rok.m3u", "apsattv.com/xumo.m3u", "apsattv.com/localnow.m3u",
            "apsattv.com/lg.m3u", "apsattv.com/vizio.m3u", "apsattv.com/distro.m3u",
            "apsattv.com/redbox.m3u", "apsattv.com/tablo.m3u", "apsattv.com/xiaomi.m3u",
            "tvpass.org/playlist/m3u",
            "raw.githubusercontent.com/iptv-org/iptv/refs/heads/master/streams/us_pluto.m3u",
        };

    /// A country written into a channel's title, such as (UK).
    private static readonly Regex CountryTag = new(@"\(([A-Z]{2})\)", RegexOptions.Compiled);

    /// <summary>
    /// Whether a channel's id places it outside the US: a country other than
    /// the US, or a US id whose subdivision is not a US one.
    /// </summary>
    private static bool IsOutsideUs(M3UStream stream)
    {
        var match = IptvOrgId.Match(stream.tvgId);
        // Only ids in the channel.cc form count. A channel with no such id is never treated as
        // outside the US. An id such as "x.ca@US" would still be kept as US.
        return match.Success && match.Groups[1].Value != "us"
            && match.Groups[2].Value is not ("US" or "NorthAmerica");
    }

    /// <summary>
    /// Hands every channel the languages the index finds for it, with the
    /// channels of a US feed treated as US ones.
    /// </summary>
    public void ApplyLanguages(LanguageIndex index)
    {
        var usFeed = PlaylistKey is not null && UsPlaylists.Contains(PlaylistKey);
        var samsung = IsSamsung;
        foreach (var stream in ChannelStreams)
            stream.Languages = index.For(stream, usFeed
                || samsung && stream.Country == "US");
    }

    /// <summary>
    /// The two-letter country a channel belongs to: Samsung's id prefix, the
    /// country in an id of the form channel.cc, a (CC) tag in the channel's
    /// title, or US for a playlist that carries only US channels.
    /// </summary>
    private string CountryOf(M3UStream stream)
    {
        // Samsung ids carry the country as a prefix rather than as .cc, so the Samsung check must
        // come before the generic id pattern.
        if (IsSamsung) return SamsungCountry(stream.tvgId);
        var id = IptvOrgId.Match(stream.tvgId);
        var country = id.Success ? id.Groups[1].Value.ToUpperInvariant()
            : CountryTag.Match(stream.channel) is { Success: true } tag ? tag.Groups[1].Value
            : PlaylistKey is not null && UsPlaylists.Contains(PlaylistKey)
                ? "US"
                : string.Empty;
        // Some playlists write the UK as UK where Samsung TV Plus uses GB,
        // a mix of codes the channel list cannot ever match against.
        return country == "UK" ? "GB" : country;
    }

    private bool IsSamsung => PlaylistKey is not null
        && string.Equals(PlaylistKey, SamsungPlaylistKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Samsung TV Plus gives each channel an id of its country followed by a
    /// number, so the country a channel is listed under is the one before it.
    /// A bare service name carries no country at all and stays out of every
    /// country group.
    /// </summary>
    internal static string SamsungCountry(string tvgId)
    {
        // Only two leading upper-case ASCII letters qualify. RegionInfo then rejects pairs that
        // are not real regions, which leaves bare service names without a country.
        if (tvgId.Length < 2
            || !char.IsAsciiLetterUpper(tvgId[0])
            || !char.IsAsciiLetterUpper(tvgId[1]))
            return string.Empty;
        var code = tvgId[..2];
        try { _ = new System.Globalization.RegionInfo(code); return code; }
        catch (ArgumentException) { return string.Empty; }
    }

    /// <summary>
    /// The playlist's own address, independent of wherever it happens to be
    /// served from, so a provider that moves its playlist does not strand a
    /// guide.
    /// </summary>
    private string? PlaylistKey
    {
        get
        {
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri)) return null;
            var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? uri.Host[4..] : uri.Host;
            return host + uri.AbsolutePath;
        }
    }

    private IReadOnlyList<string> GuideUrls
    {
        get
        {
            // A known playlist's list of guides takes priority over the url-tvg named in its own
            // header. A header guide is only accepted when it is absolute http or https.
            if (PlaylistKey is { } key && KnownGuides.TryGetValue(key, out var known))
                return known;
            return Uri.TryCreate(PlaylistGuideUrl, UriKind.Absolute, out var uri)
                   && uri.Scheme is "http" or "https"
                ? [uri.AbsoluteUri]
                : [];
        }
    }

    [JsonIgnore] public bool IsLoadingGuide { get; private set; }
    public event EventHandler? GuideLoaded;
    private IReadOnlyList<TvGuide> _guides = [];

    /// <summary>
    /// When the guides were last asked for, so they can be asked for again
    /// as the window rolls on.
    /// </summary>
    private DateTimeOffset _guideRequestedAt;

    public async Task LoadGuideAsync()
    {
        // Guides are only fetched for a licensed copy.
        if (!LicenceState.IsLicensed) return;
        var urls = GuideUrls;
        // IsLoadingGuide stops overlapping loads when UpdateGuide fires on each tick. It is set
        // before the first await, so a second call on the same thread returns at once.
        if (urls.Count == 0 || IsLoadingGuide) return;
        IsLoadingGuide = true;
        _guideRequestedAt = DateTimeOffset.UtcNow;

        // The copies kept on disk are read first and do not wait on the
        // network; the feeds are downloaded in parallel and applied together
        // once they have all arrived.
        var loads = urls.Select(TvGuide.GetAsync).ToList();
        if (_guides.Count == 0)
        {
            var kept = new List<TvGuide>();
            foreach (var url in urls)
                if (await TvGuide.GetKeptAsync(url) is { } guide)
                    kept.Add(guide);
            // The network copies kept up with the window while this was reading,
            // and must not be thrown away in favour of the older kept ones.
            if (kept.Count > 0 && _guides.Count == 0)
            {
                _guides = kept;
                ApplyGuide();
                GuideLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        var guides = new List<TvGuide>();
        foreach (var load in loads)
        {
            try { guides.Add(await load); }
            catch (Exception ex) when (ex is HttpRequestException
                or TaskCanceledException or XmlException or InvalidDataException)
            {
                AppLog.Warn($"A guide for {Name} failed: {ex.Message}");
            }
        }
        IsLoadingGuide = false;
        // If every download failed, the previous guides, whether kept or from an earlier run, stay
        // in use rather than being cleared.
        if (guides.Count > 0) _guides = guides;
        ApplyGuide();
        GuideLoaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses guides that have already been downloaded instead of fetching
    /// them again.
    /// </summary>
    internal void UseGuides(IReadOnlyList<TvGuide> guides)
    {
        _guides = guides;
        ApplyGuide();
    }

    private void ApplyGuide()
    {
        var now = DateTimeOffset.UtcNow;
        var worldwide = PlaylistKey is not null && WorldwidePlaylists.Contains(PlaylistKey);
        var samsung = IsSamsung;
        foreach (var stream in ChannelStreams)
        {
            // Channels whose id or Samsung prefix puts them outside the US get no schedule,
            // because every known guide here is a US one. Matching them could attach a US
            // programme to a foreign channel with a similar name. Guides are tried in list order,
            // so the service's own guide wins.
            stream.Schedule = (worldwide && IsOutsideUs(stream)) || (samsung && stream.Country != "US")
                ? null : _guides.Select(g => g.Find(stream.tvgId, stream.channel)).FirstOrDefault(s => s is not null);
            stream.UpdateNowNext(now);
        }
    }

    /// <summary>
    /// Called as the clock ticks, so the "now playing" times keep up to date
    /// without refetching anything, and so the guides are asked for again
    /// once half their window has passed.
    /// </summary>
    public void UpdateGuide(DateTimeOffset now)
    {
        if (_guides.Count == 0) return;
        // Fire-and-forget: it is not awaited, and repeat calls are held off by IsLoadingGuide.
        // _guideRequestedAt is reset when a load starts, so the next refetch waits another half
        // window. With no guides yet, the method returns earlier and never schedules a fetch.
        if (now - _guideRequestedAt > TvGuide.Window / 2) LoadGuideAsync();
        foreach (var stream in ChannelStreams)
            if (stream.Schedule is not null)
                stream.UpdateNowNext(now);
    }

    internal async Task GetM3UStreamList(string? data)
    {
        if (string.IsNullOrEmpty(data))
        {
            ChannelStreams.Clear();
            return;
        }
        // Parsing runs off the UI thread. The ObservableCollection is only changed after the
        // await, back on the calling context.
        var (streams, guideUrl) = await Task.Run(() => ParseM3U(data));
        PlaylistGuideUrl = guideUrl;
        ChannelStreams.Clear();
        foreach (var stream in streams)
        {
            stream.Country = CountryOf(stream);
            ChannelStreams.Add(stream);
        }
    }

    public async void GetStreamList()
    {
        _ = await GetStreamListAsync();
    }

    public async Task<bool> GetStreamListAsync()
    {
        if (Url is null || Url.StartsWith("#System")) return false;
        var hadChannels = ChannelStreams.Count > 0;
        // The loading text is shown only on a first load, so a background refresh of an existing
        // list does not blank the status.
        IsLoading = !hadChannels;
        LoadError = null;
        byte[]? bytes = null;
        string? data = null;
        string? error = null;
        try
        {
            using var client = new HttpClient
            {
                MaxResponseContentBufferSize = 64 * 1024 * 1024,
                Timeout = TimeSpan.FromMinutes(2),
            };
            var response = await client.GetAsync(Url);
            response.EnsureSuccessStatusCode();
            bytes = await response.Content.ReadAsByteArrayAsync();
            data = DecodePlaylist(bytes);
        }
        catch (Exception ex)
        {
            error = DescribeLoadError(ex);
            AppLog.Warn($"Playlist {Name} didn't load: {ex.GetType().Name}: {ex.Message}");
        }

        // A playlist that hasn't changed leaves the list as it is, so the
        // screen isn't rebuilt and the channel being watched isn't lost.
        if (data is not null && data == _channelsText) { IsLoading = false; return false; }
        // A refresh that came back empty keeps the channels already in hand
        if (hadChannels && (error is not null || string.IsNullOrEmpty(data) || ParsesEmpty(data)))
        {
            IsLoading = false;
            return false;
        }
        await GetM3UStreamList(data);
        LoadError = error ?? (ChannelStreams.Count == 0
            ? "The playlist has no channels." : null);
        // The copy kept on disk is the playlist exactly as the server sent
        // it, so each refresh that changes it replaces what the next start
        // falls back on, while a failure or an unchanged file keeps it.
        if (ChannelStreams.Count > 0 && bytes is not null)
        {
            _channelsText = data;
            _ = DiskCache.WriteAsync(KeptPath, bytes);
        }
        IsLoading = false;
        OnPropertyChanged(nameof(StatusText));
        if (ChannelStreams.Count > 0)
        {
            // The copies kept from the last run put guides against the
            // channels until the season guides have been fetched again.
            if (_guides.Count > 0) ApplyGuide();
            LoadGuideAsync();
        }
        return true;
    }

    /// <summary>
    /// Text with no channel entry in it - a bare header, or a page that was
    /// not a playlist at all.
    /// </summary>
    private static bool ParsesEmpty(string data) =>
        !data.Contains("#EXTINF:", StringComparison.Ordinal);

    internal static string MovePlaylists(string saved) =>
        MovedPlaylists.Aggregate(saved, (text, moved) =>
            text.Replace(moved.Key, moved.Value, StringComparison.OrdinalIgnoreCase));

    [JsonIgnore] public string StatusText => IsLoading ? "Loading…"
        : LoadError ?? $"{ChannelStreams.Count} channels";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusText))] [property: JsonIgnore]
    private bool _isLoading;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusText))] [property: JsonIgnore]
    private string? _loadError;

    /// <summary>
    /// Reads a playlist's channels, and the guide address its header names.
    /// </summary>
    internal static (List<M3UStream> Streams, string? GuideUrl) ParseM3U(string data)
    {
        var streams = new List<M3UStream>();
        string? GuideUrl = null;
        // Splitting only on \n still leaves \r at the end of CRLF lines. The Trim below removes
        // it.
        string[] lines = data.Split(["\n"], StringSplitOptions.RemoveEmptyEntries);

        // Per-channel title
        string? ChannelTitle = null;
        string tvgLogo = string.Empty;
        string groupTitle = string.Empty;
        string userAgent = string.Empty;
        string referrer = string.Empty;
        string tvgId = string.Empty;

        foreach (string line in lines)
        {
            string current = line.Trim(); // Trim whitespace and \r chars
            if (string.IsNullOrEmpty(current))
                continue;

            if (current.StartsWith("#EXTM3U"))
            {
                // ??= keeps the first header's guide, so a playlist joined from several files with
                // repeated #EXTM3U lines does not take a later one. A comma-separated list yields
                // only its first address. For example, url-tvg="a.xml, b.xml" gives "a.xml".
                GuideUrl ??= ExtinfAttribute.Matches(current)
                    .FirstOrDefault(m => m.Groups[1].Value is "url-tvg" or "x-tvg-url")
                    ?.Groups[2].Value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .FirstOrDefault();
            }
            else if (current.StartsWith("#EXTINF:"))
            {
                // Only the leading run of attributes is the channel's. A
                // stream's own object keys can name the same attributes, so
                // scanning the whole line lets one take the channel's place
                // (most seriously tvg-id, which decides what programme data
                // the player is fed), the window closes on the first stream's
                // key rather than the start of the channel's URL, and the
                // title after the tag comes out holding an object.
                var attributes = new List<Match>();
                var offset = 0;
                foreach (Match m in ExtinfAttribute.Matches(current))
                {
                    // Stops at the first attribute that has a comma between it and the end of the
                    // previous one. The comma before the title closes the attribute run, so
                    // key="value" pairs later on the line, such as a stream's own object keys, are
                    // never treated as the channel's.
                    if (current.IndexOf(',', offset, m.Index - offset) != -1) break;
                    attributes.Add(m);
                    offset = m.Index + m.Length;
                }
                // Searched from the end of the last accepted attribute, so a comma inside a quoted
                // value such as a logo URL cannot be taken for the start of the title. When no
                // comma follows, the previous channel's attributes are left standing and
                // ChannelTitle keeps whatever value it already had.
                var commaIndex = current.IndexOf(',', offset);

                if (commaIndex != -1)
                {
                    // Direct text after the comma is now the title
                    ChannelTitle = current.Substring(commaIndex + 1).Trim();

                    tvgLogo = attributes.FirstOrDefault(m => m.Groups[1].Value == "tvg-logo")?.Groups[2].Value ?? string.Empty;
                    groupTitle = CleanGroup(attributes.FirstOrDefault(m => m.Groups[1].Value == "group-title")?.Groups[2].Value ?? string.Empty);

                    userAgent = attributes.FirstOrDefault(m => m.Groups[1].Value == "http-user-agent")?.Groups[2].Value ?? string.Empty;
                    referrer = attributes.FirstOrDefault(m => m.Groups[1].Value == "http-referrer")?.Groups[2].Value ?? string.Empty;
                    tvgId = attributes.FirstOrDefault(m => m.Groups[1].Value == "tvg-id")?.Groups[2].Value ?? string.Empty;
                }
            }
            else if (current.StartsWith("#EXTVLCOPT:"))
            {
                var option = current.Substring("#EXTVLCOPT:".Length);
                var equals = option.IndexOf('=');
                // A value of 0 means the option starts with '=' and has no name, and -1 means
                // there is no '=' at all. Both are skipped.
                if (equals <= 0)
                    continue;
                var value = option.Substring(equals + 1).Trim();
                switch (option.Substring(0, equals).Trim())
                {
                    case "http-user-agent":
                        userAgent = value;
                        break;
                    case "http-referrer":
                        referrer = value;
                        break;
                }
            }
            else if (!current.StartsWith("#"))
            {
                // A URL line becomes a channel only when an #EXTINF title is waiting, and the
                // title is cleared after use, so a stray URL or a second URL for the same entry is
                // dropped. Logo, group, id, agent and referrer are not reset here. An #EXTINF
                // without a comma therefore reuses the earlier entry's values, and a #EXTVLCOPT
                // placed before an #EXTINF carries over to later channels.
                if (ChannelTitle is not null)
                {
                    streams.Add(new M3UStream() { channel = ChannelTitle, url = MoveStreamHost(current), logo = tvgLogo, group = groupTitle, userAgent = userAgent, referrer = referrer, tvgId = tvgId });
                    ChannelTitle = null;
                }
            }
        }
        return (streams, GuideUrl);
    }

    /// <summary>
    /// The address to actually connect to, with a relocated stream host
    /// swapped for the one it moved to. Applied once at parse time, so a saved
    /// playlist always holds the working address rather than the stale one.
    /// </summary>
    internal static string MoveStreamHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !MovedStreamHosts.TryGetValue(uri.Host, out var moved))
            return url;

        var host = url.IndexOf($"://{uri.Host}", StringComparison.OrdinalIgnoreCase);
        return host < 0 ? url : url[..(host + 3)] + moved + url[(host + 3 + uri.Host.Length)..];
    }

    /// <summary>
    /// The file as it was read from the server, so refreshing the list can
    /// tell a playlist that has changed from one that merely still loads, and
    /// leave the channel the viewer is watching alone.
    /// </summary>
    private string? _channelsText;

    /// <summary>
    /// Where the playlist is kept after a successful load, so a playlist that
    /// is unreachable at start can still be shown rather than coming up empty
    /// and staying that way until the next scheduled refresh.
    /// </summary>
    private string KeptPath => DiskCache.PathFor("playlists", Url);

    /// <summary>
    /// Fills the channel list from a copy kept on disk, for when the server
    /// can't be reached. Returns whether anything was recovered so the caller
    /// knows an empty list is still worth trying the network for.
    /// </summary>
    public async Task<bool> LoadKeptAsync()
    {
        if (Url is null || Url.StartsWith("#System")) return false;
        if (await DiskCache.ReadAsync(KeptPath) is not { } bytes) return false;
        var playlist = DecodePlaylist(bytes);
        await GetM3UStreamList(playlist);
        // An unreadable or channel-less copy reports false, so the caller still tries the network.
        if (ChannelStreams.Count == 0) return false;
        _channelsText = playlist;
        OnPropertyChanged(nameof(StatusText));
        LoadGuideAsync();
        return true;
    }

    /// <summary>
    /// Removes the kept copy outright, for when the playlist itself has been
    /// removed and a leftover copy mustn't reappear in its place.
    /// </summary>
    public void ForgetKept()
    {
        if (Url is not null && !Url.StartsWith("#System"))
            DiskCache.Delete(KeptPath);
    }

    internal static string CleanGroup(string group) => string.Join(';',
        group.Split(';').Select(g =>
        {
            g = g.Trim();
            // "US: Sci-fi" carries the service's country as a prefix, which
            // would otherwise file every US channel under a group named US.
            var colon = g.IndexOf(": ", StringComparison.Ordinal);
            // colon > 0 stops a group that begins with ": " from being cut to nothing. "US:
            // Sci-fi" becomes "Sci-fi", while "Movies & TV: Drama" keeps its prefix because it has
            // spaces.
            return colon > 0 && IsOneWord(g[..colon]) ? g[(colon + 2)..].Trim() : g;
        }).Where(g => g.Length > 0
            && !g.Equals("Undefined", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Whether a group's prefix is a single word, such as a country code,
    /// once any flag written before it is skipped, so "🇪🇸 ES: SPORTS" is cut
    /// to its group name. Multi-word group names keep their spaces, so the
    /// filter cannot reach them.
    /// </summary>
    private static bool IsOneWord(string prefix)
    {
        var letters = new StringBuilder();
        for (var i = 0; i < prefix.Length; i++)
        {
            // Skip the regional indicators a flag is written with.
            if (i + 1 < prefix.Length && char.IsHighSurrogate(prefix[i]))
            {
                var cp = char.ConvertToUtf32(prefix[i], prefix[i + 1]);
                // U+1F1E6 to U+1F1FF are the regional indicator letters. Skipping a pair leaves
                // "🇪🇸 ES" as "ES" after Trim.
                if (cp is >= 0x1F1E6 and <= 0x1F1FF)
                {
                    i++;
                    continue;
                }
            }
            letters.Append(prefix[i]);
        }
        var label = letters.ToString().Trim();
        return label.Length > 0 && !label.Contains(' ');
    }

    /// <summary>
    /// The playlist's text, leaving out the UTF-8 byte order mark some
    /// editors prepend.
    /// </summary>
    internal static string DecodePlaylist(byte[] bytes)
    {
        // 239, 187, 191 is EF BB BF, the UTF-8 byte order mark.
        var offset = bytes.AsSpan().StartsWith(new byte[] { 239, 187, 191 }) ? 3 : 0;
        return Windows1252Fallback.Utf8.GetString(bytes, offset, bytes.Length - offset);
    }

    /// <summary>
    /// Names what stopped a playlist from loading, for the channel list to show in
    /// place of an empty stand-in, so a playlist that didn't load and one that just
    /// has nothing in it aren't left looking the same.
    /// </summary>
    private static string DescribeLoadError(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: { } status } => $"Couldn't download the playlist ({(int)status} {status}).",
        HttpRequestException => "Couldn't reach the playlist's server.",
        TaskCanceledException => "The playlist download timed out.",
        InvalidOperationException or UriFormatException => "The playlist URL isn't valid.",
        _ => "Couldn't download the playlist.",
    };
}
