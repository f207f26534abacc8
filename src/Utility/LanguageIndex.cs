using System.Net.Http;
using System.IO;
using System.Text.RegularExpressions;
using BravoTra.Diagnostics;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// iptv-org's own language index (index.language.m3u): for every channel id
/// the languages it's listed under. Downloaded once a day, kept next to the
/// playlist.
/// </summary>
public sealed class LanguageIndex
{
    public const string Source = "https://iptv-org.github.io/iptv/index.language.m3u";

    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TVBrowser", "languages.m3u");

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(1),
        MaxResponseContentBufferSize = 32 * 1024 * 1024,
    };

    /// <summary>
    /// Ids compare without case, so "AE24.DE" finds "AE24.de"; names are already lowercased by
    /// Normalize, so that map compares exactly.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byId =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _byUsName = [];

    /// <summary>
    /// True while the file on disk is less than a day old, so downloading it
    /// finds nothing new.
    /// </summary>
    public static bool IsKeptFresh =>
        DiskCache.Age(CachePath) is { } age && age < MaxAge;

    /// <summary>
    /// The last copy kept on this machine - or null when there isn't one.
    /// </summary>
    public static async Task<LanguageIndex?> LoadKeptAsync()
    {
        byte[]? bytes = await DiskCache.ReadAsync(CachePath);
        // An empty or missing file gives null just like no cache at all, so the caller knows to
        // download.
        return bytes is { Length: > 0 } ? await Task.Run(() => Parse(Utf8(bytes))) : null;
    }

    /// <summary>
    /// A fresh copy from iptv-org, kept for tomorrow - null when the download
    /// failed or came back empty.
    /// </summary>
    public static async Task<LanguageIndex?> DownloadAsync()
    {
        byte[] bytes;
        try
        {
            bytes = await Http.GetByteArrayAsync(Source);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn($"Couldn't download the language index: {ex.Message}");
            return null;
        }

        // An empty download is neither cached nor parsed, so it never replaces a good copy on
        // disk.
        if (bytes.Length == 0)
        {
            return null;
        }

        // The cache is written before parsing, so the day's copy counts as fresh even when parsing
        // throws.
        await DiskCache.WriteAsync(CachePath, bytes); // kept even when it wouldn't parse
        return await Task.Run(() => Parse(Utf8(bytes))); // parsed off the UI thread
    }

    private static string Utf8(byte[] bytes) =>
        System.Text.Encoding.UTF8.GetString(bytes);

    // "#EXTINF:-1 tvg-id=\"1Tude.fr\" tvg-name=\"1Tude HD\" ... group-title=\"France\",1Tude FR"
    private static readonly Regex Entry = new(
        "tvg-id=\"([^\"]*)\"[^\\n]*?group-title=\"([^\"]*)\"[^\\n]*?,(.*)$",
        RegexOptions.Compiled);

    // iptv-org's own ids for one channel: AE24.de@East, AmericaMic.us,
    // FB238.pw@DefaultFeed - the callsign, a dot and where it's watched from.
    private static readonly Regex ChannelId = new(
        @"^([A-Za-z0-9]+\.[a-z]{2})(?:@\w*)?$", RegexOptions.Compiled);

    // "(720p)" and "[Geo-blocked]" don't take part in a name's identity
    private static readonly Regex NameTag = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);

    // the qualifiers that decide nothing about which channel it is
    private static readonly Regex NameNoise = new(@"\b(hd|sd|us|usa|tv)\b", RegexOptions.Compiled);

    private static readonly Regex NotAlphanumeric = new(@"[^a-z0-9]", RegexOptions.Compiled);

    /// <summary>
    /// Reads the index - entries with no language or "Undefined" are dropped.
    /// </summary>
    internal static LanguageIndex Parse(string text)
    {
        var index = new LanguageIndex();
        foreach (string raw in text.Split('\n'))
        {
            if (!raw.StartsWith("#EXTINF"))
            {
                continue;
            }

            // The trailing carriage return is dropped first, since the name group runs to the end
            // of the line and would otherwise keep it.
            Match e = Entry.Match(raw.TrimEnd('\r'));
            if (!e.Success)
            {
                continue;
            }

            string id = e.Groups[1].Value;
            string language = e.Groups[2].Value.Trim();
            string name = e.Groups[3].Value;
            if (language.Length == 0 || language.Equals("Undefined", StringComparison.OrdinalIgnoreCase))
            {
                continue; // an unfilled "group-title=" names no language
            }

            // the same channel is listed under every place it's watched from
            // (".de", ".uk", "@East") - the languages agree, so all of those
            // ids stand for one channel
            Add(index._byId, id, language);
            // "AE24.de@East" is stored both as itself and as "AE24.de", so a feed with a different
            // suffix still finds the channel's languages.
            if (ChannelId.Match(id) is { Success: true } channel)
            {
                Add(index._byId, channel.Groups[1].Value, language);
                if (channel.Groups[1].Value
                    .EndsWith(".us", StringComparison.OrdinalIgnoreCase))
                {
                    // names are only matched for US channels - too loose a match anywhere else
                    Add(index._byUsName, Normalize(name), language);
                }
            }
        }

        return index;
    }

    private static void Add(
        Dictionary<string, List<string>> map, string key, string language)
    {
        if (key.Length == 0)
        {
            return;
        }

        if (!map.TryGetValue(key, out List<string>? list))
        {
            map[key] = list = [];
        }

        // Each language is kept once per key; a channel listed under the same language from two
        // places stays a single entry.
        if (!list.Contains(language))
        {
            list.Add(language);
        }
    }

    /// <summary>
    /// Two names are read together only when spelled the same once qualifiers
    /// and parentheses are out of the way - "AMC" never becomes "AMC Espanol".
    /// </summary>
    private static string Normalize(string name)
    {
        name = NameTag.Replace(name, "").ToLowerInvariant();
        // "AMC HD (720p)" gives "amc", while "AMC Espanol" gives "amcespanol", so the two stay
        // apart.
        return NotAlphanumeric.Replace(NameNoise.Replace(name, ""), "");
    }

    /// <summary>
    /// The channel's languages - empty when the index holds nothing for it.
    /// On a US platform (<paramref name="usPlatform"/>) a channel the index
    /// doesn't place is guessed from its name and group: Spanish when they
    /// say so, English otherwise.
    /// </summary>
    public string[] For(M3UStream stream, bool usPlatform)
    {
        if (stream.tvgId.Length > 0)
        {
            if (_byId.TryGetValue(stream.tvgId, out List<string>? exact))
            {
                // Returned as a copy, so callers can't change the index's lists.
                return exact.ToArray();
            }

            // An exact id miss falls back to the id without its "@..." suffix, matching what Parse
            // stored.
            if (ChannelId.Match(stream.tvgId) is { Success: true } m
                && _byId.TryGetValue(m.Groups[1].Value, out List<string>? sameChannel))
            {
                return sameChannel.ToArray();
            }
        }

        // A stream marked as US is matched by name even when the platform isn't.
        if ((usPlatform || stream.Country == "US")
            && _byUsName.TryGetValue(Normalize(stream.channel), out List<string>? byName))
        {
            return byName.ToArray();
        }

        if (usPlatform)
        {
            // Names that decide it. An imported playlist keeps the feed's own
            // words for groups, so the group is read as well. Anything named
            // Spanish, Latino or after a Spanish network is Spanish; the rest
            // is English.
            return !SpanishHint.IsMatch(stream.channel) && !SpanishHint.IsMatch(stream.group)
                ? English
                : Spanish;
        }

        return [];
    }

    private static readonly string[] English = ["English"];
    private static readonly string[] Spanish = ["Spanish"];

    private static readonly Regex SpanishHint = new(
        @"espa[nñ]ol|latino|spanish|telemundo|univision|novelas",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
