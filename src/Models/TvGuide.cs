using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using BravoTra.Diagnostics;
using TVBrowser.Utility;

namespace TVBrowser.Models;

/// <summary>
/// An XMLTV guide: for each channel, the programmes on in the next little while. It is read once and
/// then shared between callers, because it is tens of megabytes.
/// </summary>
public sealed class TvGuide
{
    /// <summary>
    /// Programmes are kept only if they overlap the next twelve hours from the moment of parsing.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(12);
    /// <summary>
    /// 256 MB, the most a packed guide may unpack to.
    /// </summary>
    const long MaxUnpackedBytes = 256L << 20;

    static readonly HttpClient Http = new()
    {
        // A guide is tens of megabytes; the client's default cap is 2 GB and its timeout a hundred seconds.
        Timeout = TimeSpan.FromMinutes(2),
        MaxResponseContentBufferSize = 64L << 20
    };
    static readonly Regex NameTag = new(@"\s*[\(\[][^\)\]]*[\)\]]", RegexOptions.Compiled);
    static readonly Regex CountryTag = new(@"^\s*\([A-Z]{2}\)$", RegexOptions.Compiled);
    static readonly Regex GeoMarker = new(@"(?<=[\)\]])\s*Geo\s*$", RegexOptions.Compiled);
    /// <summary>
    /// One task per guide address, shared by every caller that asks within the cache lifetime.
    /// </summary>
    static readonly Dictionary<string, (DateTimeOffset At, Task<TvGuide> Guide)> Cache = [];

    /// <summary>How long a download is shared between callers. A failed one is not shared, so it is
    /// retried.</summary>
    static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(1);

    /// <summary>The oldest copy kept on disk that is still read.</summary>
    static readonly TimeSpan KeptLifetime = TimeSpan.FromDays(1);

    /// <summary>
    /// The read of the disk copy, started once per address and reused until a download replaces the
    /// file.
    /// </summary>
    static readonly Dictionary<string, Task<TvGuide?>> Kept = [];

    readonly Dictionary<string, List<Programme>> _byId = [];
    readonly Dictionary<string, string> _idByName = [];

    TvGuide() { }

    public static Task<TvGuide> GetAsync(string url)
    {
        var now = DateTimeOffset.UtcNow;
        // A failed or cancelled task is passed over, so the next call downloads again.
        if (Cache.TryGetValue(url, out var cached) && now - cached.At < CacheLifetime &&
            !cached.Guide.IsFaulted && !cached.Guide.IsCanceled)
        {
            return cached.Guide;
        }

        // A guide kept on disk less than an hour ago is as good as a downloaded one.
        var age = DiskCache.Age(KeptPath(url));
        // A disk copy under an hour old is read first. Only if that read gives nothing does it
        // download.
        var pending = age is { } written && written < CacheLifetime ? KeptOrDownloadAsync(url) : DownloadAsync(url);

        // The entry is dated from when the disk copy was written, not from now. A copy written 40
        // minutes ago is shared for 20 more minutes, not a full hour.
        Cache[url] = (now - (age is { } seen && seen < CacheLifetime ? seen : TimeSpan.Zero), pending);
        return pending;
    }

    /// <summary>The guide kept on disk, or none if it is a day old or more, missing or unreadable.</summary>
    public static Task<TvGuide?> GetKeptAsync(string url)
    {
        if (!Kept.TryGetValue(url, out var read))
        {
            // The task is kept even when it gives null, so a missing or stale copy is not looked
            // up again.
            Kept[url] = read = ReadKeptAsync(url);
        }

        return read;
    }

    static string KeptPath(string url) => DiskCache.PathFor("guides", url);

    static async Task<TvGuide?> ReadKeptAsync(string url)
    {
        var path = KeptPath(url);
        // A copy a day old or more gives null, as does a file that doesn't read.
        if (DiskCache.Age(path) is not { } written || written >= KeptLifetime ||
            await DiskCache.ReadAsync(path) is not { } bytes)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        try
        {
            // Parsing runs off the caller's thread.
            return await Task.Run(() => FromBytes(bytes, now));
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException)
        {
            AppLog.Warn($"The copy of {url} kept on disk didn't read: {ex.Message}");
            return null;
        }
    }

    static async Task<TvGuide> KeptOrDownloadAsync(string url) =>
        await GetKeptAsync(url) ?? await DownloadAsync(url);

    static async Task<TvGuide> DownloadAsync(string url)
    {
        var bytes = await Http.GetByteArrayAsync(url);
        var now = DateTimeOffset.UtcNow;
        var guide = await Task.Run(() => FromBytes(bytes, now));
        await DiskCache.WriteAsync(KeptPath(url), bytes);
        // Drops the remembered read of the old file, so the next GetKeptAsync reads the one just
        // written.
        Kept.Remove(url);
        return guide;
    }

    /// <summary>
    /// Reads a guide out of a downloaded file, which may be packed.
    /// </summary>
    internal static TvGuide FromBytes(byte[] bytes, DateTimeOffset now) =>
        Parse(EscapeStrayAmpersands(Decompress(bytes)), now, now + Window);

    /// <summary>
    /// Escapes every ampersand that does not start an entity or character reference — a name such as
    /// Tom &amp; Jerry written unescaped — since one of them would stop the whole guide from reading.
    /// </summary>
    static byte[] EscapeStrayAmpersands(byte[] xml)
    {
        // Stays null when nothing needs escaping, so the input is returned without a copy.
        List<int>? strays = null;

        for (int ampersand = Array.IndexOf(xml, (byte)'&'); ampersand >= 0;
            ampersand = Array.IndexOf(xml, (byte)'&', ampersand + 1))
        {
            if (StartsReference(xml.AsSpan(ampersand + 1)))
            {
                continue;
            }

            (strays ??= []).Add(ampersand);
        }

        if (strays is null)
        {
            return xml;
        }

        var escape = "amp;"u8;
        // Each stray ampersand grows by four bytes. "A & B" becomes "A &amp; B".
        var escaped = new byte[xml.Length + strays.Count * escape.Length];
        var copied = 0;
        var written = 0;
        foreach (int ampersand in strays)
        {
            // Copies up to and including the ampersand, then writes "amp;" right after it.
            xml.AsSpan(copied, ampersand + 1 - copied).CopyTo(escaped.AsSpan(written));
            written += ampersand + 1 - copied;
            escape.CopyTo(escaped.AsSpan(written));
            written += escape.Length;
            copied = ampersand + 1;
        }

        xml.AsSpan(copied).CopyTo(escaped.AsSpan(written));
        return escaped;
    }

    /// <summary>
    /// Whether the characters after an ampersand make an entity reference. The semicolon is looked for
    /// in the first ten characters only.
    /// </summary>
    /// <remarks>
    /// Only the five predefined entities and numeric references count.
    /// </remarks>
    static bool StartsReference(ReadOnlySpan<byte> rest)
    {
        // Ten bytes is enough for "&#x10FFFF;". An ampersand with no semicolon in reach counts as
        // stray.
        int end = rest[..Math.Min(rest.Length, 10)].IndexOf((byte)';');
        // A semicolon straight after the ampersand, as in "&;", is no reference.
        if (end <= 0)
        {
            return false;
        }

        var name = rest[..end];
        if (name[0] != '#')
        {
            return name.SequenceEqual("amp"u8) || name.SequenceEqual("lt"u8) || name.SequenceEqual("gt"u8) ||
                name.SequenceEqual("quot"u8) || name.SequenceEqual("apos"u8);
        }

        var number = name[1..];
        var hex = number.Length > 0 && number[0] is (byte)'x' or (byte)'X';
        if (hex)
        {
            number = number[1..];
        }

        if (number.Length == 0)
        {
            return false;
        }

        foreach (var character in number)
        {
            // Hex letters count only after an x, so "&#1F;" is stray and "&#x1F;" is not.
            if (!char.IsAsciiDigit((char)character) && (!hex || !char.IsAsciiHexDigit((char)character)))
            {
                return false;
            }
        }

        return true;
    }

    static byte[] Decompress(byte[] bytes)
    {
        // Only data that starts with the gzip magic bytes 1F 8B is unpacked. Anything else is
        // taken as plain XML.
        if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b)
        {
            return bytes;
        }

        using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var unpacked = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = gz.Read(chunk, 0, chunk.Length)) > 0)
        {
            // A few kilobytes can unpack to gigabytes.
            if (unpacked.Length + read > MaxUnpackedBytes)
            {
                throw new InvalidDataException("The guide unpacks to more than 256 MB.");
            }

            unpacked.Write(chunk, 0, read);
        }

        return unpacked.ToArray();
    }

    /// <summary>The programmes on a channel, matched by its <c>tvg-id</c> or, failing that, its name.</summary>
    public IReadOnlyList<Programme>? Find(string tvgId, string channelName)
    {
        // A tvg-id match wins over a name match.
        if (!string.IsNullOrEmpty(tvgId) && _byId.TryGetValue(tvgId, out var byId))
        {
            return byId;
        }

        // iptv-org prefixes its ids with the country: "US_KARGPhoenix.us".
        int cut = tvgId.IndexOf('_');
        // With "US_KARGPhoenix.us", everything after the first underscore is looked up:
        // "KARGPhoenix.us".
        if (cut > 0 && _byId.TryGetValue(tvgId[(cut + 1)..], out var stripped))
        {
            return stripped;
        }

        // The name is normalised the same way as the guide's display names were when they were
        // stored.
        return _idByName.TryGetValue(NormalizeName(channelName), out var id) && _byId.TryGetValue(id, out var byName) ? byName : null;
    }

    static string NormalizeName(string name) =>
        // "WCTI1 Media Works (CT) (US)" and "Telecinco (ES) Geo" name the same channel as their feed's
        // name, once their qualifiers are dropped — but a country tag other than (US) is kept.
        string.Join(' ', NameTag.Replace(GeoMarker.Replace(name, string.Empty), m =>
            CountryTag.IsMatch(m.Value) && !m.Value.Contains("(US)") ? m.Value : string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>
    /// Programmes overlapping the window from <paramref name="from"/> to <paramref name="to"/>. Parsed from
    /// memory, because the feed decompresses back to tens of megabytes.
    /// </summary>
    static TvGuide Parse(byte[] xml, DateTimeOffset from, DateTimeOffset to)
    {
        var guide = new TvGuide();

        using var stream = new MemoryStream(xml);
        // A document can subset its own DTD into its entities, and with it read any file.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true, IgnoreComments = true };
        using var reader = XmlReader.Create(stream, settings);
        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            switch (reader.Name)
            {
                case "channel":
                    string? localId = reader.GetAttribute("id");
                    using (var sub = reader.ReadSubtree())
                    {
                        foreach (var name in ReadElements(sub, "display-name"))
                        {
                            if (localId != null)
                            {
                                // The first channel to claim a name keeps it. Later channels with
                                // the same display name are ignored.
                                guide._idByName.TryAdd(NormalizeName(name), localId);
                            }
                        }
                    }

                    reader.Read();
                    break;
                case "programme":
                    {
                        string? channelId = reader.GetAttribute("channel");
                        if (channelId == null || !TryParseTime(reader.GetAttribute("start"), out var start) ||
                            !TryParseTime(reader.GetAttribute("stop"), out var stop) || stop <= from || start >= to)
                        {
                            reader.Skip();
                            break;
                        }

                        string? title = null, desc = null;
                        using (var sub = reader.ReadSubtree())
                        {
                            foreach (var (name, value) in ReadElements(sub, "title", "desc"))
                            {
                                if (name == "title")
                                {
                                    // Only the first title and description are used, since a
                                    // programme may carry one per language.
                                    title ??= value;
                                }
                                else
                                {
                                    desc ??= value;
                                }
                            }
                        }

                        // The subtree reader leaves the outer reader on the end tag, so one more
                        // Read moves past it.
                        reader.Read(); // past </programme>
                        // Programmes with no usable title are dropped after being read, not
                        // before.
                        if (string.IsNullOrWhiteSpace(title))
                        {
                            break;
                        }

                        if (!guide._byId.TryGetValue(channelId, out var list))
                        {
                            guide._byId[channelId] = list = [];
                        }

                        list.Add(new Programme(title.Trim(), desc?.Trim() ?? string.Empty, start, stop));
                        break;
                    }
                default:
                    reader.Read();
                    break;
            }
        }

        foreach (var list in guide._byId.Values)
        {
            // Each channel's list is in start order, whatever order the file gave.
            list.Sort((a, b) => a.Start.CompareTo(b.Start));
        }

        return guide;
    }

    static IEnumerable<string> ReadElements(XmlReader sub, string name) => ReadElements(sub, name, name).Select(x => x.Value);

    /// <summary>
    /// The texts of the <paramref name="name1"/> and <paramref name="name2"/> elements in a subtree, with
    /// which is which.
    /// </summary>
    static IEnumerable<(string Name, string Value)> ReadElements(XmlReader sub, string name1, string name2)
    {
        // Past the root element of the subtree.
        sub.Read();
        // The first Read lands on the subtree's root element and the second moves inside it.
        sub.Read();
        while (!sub.EOF)
        {
            if (sub.NodeType == XmlNodeType.Element && (sub.Name == name1 || sub.Name == name2))
            {
                string name = sub.Name;
                // ReadElementContentAsString already moves past the element, so the loop continues
                // without another Read.
                yield return (name, sub.ReadElementContentAsString());
                continue;
            }

            sub.Read();
        }
    }

    /// <summary>XMLTV times look like "20240517184500 +0200".</summary>
    static bool TryParseTime(string? value, out DateTimeOffset time)
    {
        time = default;
        if (value == null || value.Length < 14)
        {
            return false;
        }

        if (!DateTime.TryParseExact(value.AsSpan(0, 14), "yyyyMMddHHmmss".AsSpan(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            return false;
        }

        // A time without a valid zone is taken as UTC. "20240517184500 +0200" is 18:45 at +02:00,
        // which is 16:45 UTC.
        var offset = TimeSpan.Zero;
        var zone = value.AsSpan(14).Trim();
        if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-') &&
            int.TryParse(zone.Slice(1, 2), out int hh) && int.TryParse(zone.Slice(3, 2), out int mm))
        {
            offset = new TimeSpan(hh, mm, 0) * (zone[0] == '-' ? -1 : 1);
        }

        time = new DateTimeOffset(date, offset);
        return true;
    }
}
