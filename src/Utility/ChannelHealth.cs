using System.Text.Json;
using BravoTra.Diagnostics;

namespace TVBrowser.Utility;

public sealed class ChannelHealth
{
    /// <summary>
    /// FromChecks is true only while every failure on record came from a background check; one real
    /// playback failure clears it for good.
    /// </summary>
    public sealed record Entry(int Failures, DateTime LastFailureUtc, bool FromChecks = false);

    /// <summary>
    /// Entries older than this are treated as absent by Current and dropped on Load, so a channel
    /// gets a clean slate after a week without failures.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVBrowser");

    private static readonly string FilePath   = Path.Combine(Folder, "channel-health.json");
    private static readonly string ChecksPath = Path.Combine(Folder, "channel-checks.json");

    private readonly Dictionary<string, Entry>     _byUrl;
    private readonly Dictionary<string, DateTime>  _checkedUtc;
    private bool _dirty, _checksDirty;

    private ChannelHealth(Dictionary<string, Entry> byUrl, Dictionary<string, DateTime> checkedUtc)
    {
        _byUrl      = byUrl;
        _checkedUtc = checkedUtc;
    }

    public static ChannelHealth Load()
    {
        var now    = DateTime.UtcNow;
        // A missing or unreadable file comes back as null and starts an empty dictionary, so bad
        // JSON loses the history rather than stopping startup.
        var health = Read<Dictionary<string, Entry>>(FilePath);
        var checks = Read<Dictionary<string, DateTime>>(ChecksPath);

        // Clears up the ones that have expired, so the files don't only ever grow
        return new ChannelHealth(
            health?.Where(e => now - e.Value.LastFailureUtc < MaxAge).ToDictionary(e => e.Key, e => e.Value) ?? [],
            checks?.Where(e => now - e.Value < MaxAge).ToDictionary(e => e.Key, e => e.Value)                ?? []);
    }

    private static T? Read<T>(string path) where T : class
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn($"Couldn't read {Path.GetFileName(path)}: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Expiry is checked on every lookup as well as on Load, since a session can run past the seven
    /// days an entry had left.
    /// </summary>
    private Entry? Current(string url) =>
        _byUrl.TryGetValue(url, out var e) && DateTime.UtcNow - e.LastFailureUtc < MaxAge ? e : null;

    public int  FailuresFor(string url)  => Current(url)?.Failures ?? 0;
    public bool OnlyChecksFailed(string url) => Current(url)?.FromChecks ?? false;

    /// <summary>
    /// The count builds on an unexpired entry only, so a stale entry restarts at 1. The new entry
    /// drops FromChecks, marking the channel as failing in playback.
    /// </summary>
    public int Failed(string url)
    {
        var failures = FailuresFor(url) + 1;
        _byUrl[url] = new Entry(failures, DateTime.UtcNow);
        Save();
        return failures;
    }

    public void Played(string url)
    {
        // Only a change is written, so playing a healthy channel costs no disk write.
        if (_byUrl.Remove(url))
            Save();
    }

    // Whether a check reached the channel at or after the given time
    public bool CheckedSince(string url, DateTime utc)
        => _checkedUtc.TryGetValue(url, out var t) && t >= utc;

    public void CheckFailed(string url)
    {
        // A real failure is the user's judgement and it isn't reduced or thrown away by judging it again
        var previous = Current(url);
        // An existing entry keeps its flag, so a user-seen failure stays user-seen; only a brand
        // new entry counts as check-only.
        _byUrl[url]       = new Entry((previous?.Failures ?? 0) + 1, DateTime.UtcNow, previous?.FromChecks ?? true);
        _checkedUtc[url] = DateTime.UtcNow;

        // Nothing is written here; a check can go through thousands of channels, so it's written on Flush.
        _dirty = _checksDirty = true;
    }

    // A failure is bad luck or a bad connection, and there isn't any use in remembering it where nothing is
    public void CheckAnswered(string url)
    {
        var previous = Current(url);

        // Only what a check did or didn't establish is put aright by the channel answering it, never what the user saw,
        // and a channel that isn't failing at all shouldn't be given an entry for that either
        if (previous is not null && previous.FromChecks)
        {
            _byUrl.Remove(url);
            _dirty = true;
        }

        // The check time is kept even when no entry changed, so CheckedSince can skip a channel
        // checked recently.
        _checkedUtc[url] = DateTime.UtcNow;
        _checksDirty     = true;
    }

    // Marks the given channels as failed by checks, leaving those that already have an entry alone.
    // Returns how many were added.
    public int Seed(IEnumerable<string> deadUrls, int failures)
    {
        var now  = DateTime.UtcNow;
        var seen = 0;

        foreach (var url in deadUrls)
        {
            // Existing unexpired entries win, whatever their count, so seeding never lowers a
            // failure count or turns a user failure into a check one.
            if (Current(url) is not null)
                continue;

            _byUrl[url]      = new Entry(failures, now, true);
            _checkedUtc[url] = now;
            seen++;
        }

        if (seen > 0)
        {
            _checksDirty = true;
            Save();
        }

        return seen;
    }

    public void Clear()
    {
        _byUrl.Clear();
        _checkedUtc.Clear();
        _checksDirty = true;
        Save();
    }

    public int Count => _byUrl.Count;

    private void Save()
    {
        // Cleared before writing, so a failed write isn't retried on each Flush but waits for the
        // next change.
        _dirty = false;
        Write(FilePath, _byUrl);

        // Anything that had been changed but not written got written too
        if (_checksDirty)
            Flush();
    }

    private static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Couldn't save {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    // Write a change out at once instead of waiting for the next playback
    public void Flush()
    {
        // Save runs Flush again when check times are dirty; this call's own check-times write then
        // does nothing, as the flag is already clear.
        if (_dirty)
            Save();

        if (!_checksDirty)
            return;

        _checksDirty = false;
        Write(ChecksPath, _checkedUtc);
    }
}
