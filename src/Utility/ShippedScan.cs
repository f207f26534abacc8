/*
 * Reads a scan of channel addresses embedded in the assembly as JSON and turns it into this
 * record, or into null when the resource is missing, the JSON is malformed or it has no Urls list.
 * IsStale then judges the scan's age against MaxAge.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTra.Diagnostics;

namespace TVBrowser.Utility;

public sealed record ShippedScan(
    DateTime ScannedUtc,
    int Checked,
    List<string> Urls)
{
    private const string ResourceName = "TVBrowser.dead-channels.json";

    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);

    /// <summary>null when nothing is shipped or the file cannot be read – "unknown", never "alive".</summary>
    public static ShippedScan? Load()
    {
        using Stream? stream = typeof(ShippedScan).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return null;

        using StreamReader reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    internal static ShippedScan? Parse(string json)
    {
        try
        {
            var scan = JsonSerializer.Deserialize<ShippedScan>(json);
            // A JSON literal null, or an object without Urls, also counts as no scan.
            return scan is { Urls: not null } ? scan : null;
        }
        catch (JsonException error)
        {
            AppLog.Warn($"The shipped channel scan is unreadable: {error.Message}");
            return null;
        }
    }

    /// <summary>
    /// The comparison is strict, so a scan exactly 60 days old is still fresh and one 61 days old
    /// is stale.
    /// </summary>
    public bool IsStale(DateTime nowUtc) => nowUtc - ScannedUtc > MaxAge;
}
