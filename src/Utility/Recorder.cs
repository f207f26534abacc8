using System.IO;
using LibVLCSharp.Shared;
using BravoTra.Diagnostics;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// Tunes a channel in and writes the stream it's playing to disk as an MPEG
/// transport stream, without re-encoding, then repackages the finished
/// capture as MP4.
///
/// Everything touching LibVLC here is called from the recorder's worker
/// thread: starting dials the address, stopping flushes and closes the file,
/// and the remux after a long capture reads all of it - none of which the
/// screen should wait behind.
/// </summary>
public sealed class Recorder
{
    /// <summary>Every file something here is still taking from - a delete
    /// landing between Finish closing the stream file and the remux copying
    /// it would lose what's already on disk.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
        InUse = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a recording is still writing or remuxing this file.</summary>
    public static bool IsInUse(string path) => InUse.ContainsKey(path);

    /// <summary>Where recordings are saved.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TVBrowser");

    /// <summary>Raised once a stopped recording has been finished off - with
    /// the reason when it ended on its own, none when the user asked it to.</summary>
    public event EventHandler<RecordingResult>? Finished;

    public bool IsRecording => _player != null;

    public string? Channel { get; private set; }

    /// <summary>
    /// When the current recording began, UTC.
    /// </summary>
    public DateTime StartedUtc { get; private set; }
    private readonly LibVLC _libVLC;
    private readonly PlayerWorker _worker = new();
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private MediaPlayer? _player;
    private Media? _media;
    private string? _tsPath;

    // Bumped for every recording and on exit, so an end or error event from
    // an earlier player doesn't stop the current one.
    private int _generation;

    public Recorder(LibVLC libVLC, System.Windows.Threading.Dispatcher dispatcher)
    {
        _libVLC = libVLC;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// null when recording started; otherwise why it couldn't.
    /// </summary>
    public string? Start(M3UStream stream, string? name = null)
    {
        if (IsRecording)
        {
            return "Already recording.";
        }

        if (!StreamUrl.TryParse(stream.url, out Uri uri))
        {
            return "This channel's URL isn't valid.";
        }

        string tsPath;
        DateTime started;
        try
        {
            Directory.CreateDirectory(Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Couldn't make the recordings folder.";
        }

        started = DateTime.Now;
        tsPath = UniquePath(
            Path.Combine(Folder, $"{SafeName(name ?? stream.channel)} {started:yyyy-MM-dd HH.mm}"),
            ".ts");

        // A Uri makes LibVLC read the address as a network stream, not a local path.
        var media = new Media(_libVLC, uri); // a Uri: a string would be taken for a local file
        stream.AddHttpOptions(media);
        // Writes the stream as it arrives into a TS file without re-encoding; sout-all keeps every
        // track, not just one audio and one video.
        media.AddOption($":sout=#std{{access=file,mux=ts,dst='{ChainPath(tsPath)}'}}");
        media.AddOption(":sout-all");

        // a recording keeps the highest quality the stream offers
        media.AddOption(":adaptive-logic=highest");
        var player = new MediaPlayer(_libVLC);
        // Each handler keeps its own generation, so an event from a stopped player can't end a
        // newer recording.
        int generation = ++_generation;
        player.EndReached += (_, _) => _dispatcher.BeginInvoke(
            () => StopIf(generation, "The channel's stream ended."));
        player.EncounteredError += (_, _) => _dispatcher.BeginInvoke(
            () => StopIf(generation, "The channel's stream stopped working."));

        _player = player;
        _media = media;
        _tsPath = tsPath;
        // Marked in use before playback begins, so a delete can't slip in while the file is first
        // being written.
        InUse[tsPath] = 0;
        Channel = stream.channel;
        StartedUtc = DateTime.UtcNow;

        // Dial once everything queued before it has gone - the screen is
        // never waiting on the connection.
        _worker.Run(delegate { player.Play(media); });
        return null;
    }

    /// <summary>
    /// The user asked for it to end.
    /// </summary>
    public void Stop() => StopIf(_generation, null);

    private void StopIf(int generation, string? reason)
    {
        // Runs on the UI thread: the events come through the dispatcher, so generation and fields
        // are only read and changed here.
        if (generation != _generation || _player is not { } player)
        {
            return; // a newer recording, or the one this event belonged to is
                    // already over - its producer may have just lost the race
        }

        // The remux reads the file back, so it waits until the player has
        // been stopped and the file closed.
        Media? media = _media;
        string? tsPath = _tsPath;
        string? channel = Channel;
        // Fields are cleared before queuing the teardown, so IsRecording is false at once and a
        // second stop finds nothing to do.
        _player = null;
        _media = null;
        _tsPath = null;
        Channel = null;

        // Off the screen's thread - Stop flushes the file - and queued behind
        // whatever the player is mid-way through already, so nothing's torn
        // down behind its back.
        _worker.Run(delegate
        {
            player.Stop();
            player.Dispose();
            media!.Dispose();
            RecordingResult result = Finish(tsPath!, channel!, reason);
            // Kept in use until Finish has remuxed or deleted the file; only then can it be
            // deleted from outside.
            InUse.TryRemove(tsPath!, out _);
            _dispatcher.BeginInvoke(() => Finished?.Invoke(this, result));
        });
    }

    /// <summary>
    /// The shutdown's version of Stop: the capture is stopped on the worker
    /// without any remux, which closing the window shouldn't wait for. The
    /// returned event is set once that's done - null when nothing is recording.
    /// </summary>
    public ManualResetEventSlim? BeginStopForExit()
    {
        if (_player is not { } player)
        {
            return null;
        }

        _player = null;
        // Media isn't disposed and nothing is remuxed: the TS file is left as it was written.
        _generation++; // a stop event still queued finds there's nothing left
        string? tsPath = _tsPath;

        var done = new ManualResetEventSlim();
        _worker.Run(delegate
        {
            player.Stop();
            if (tsPath != null)
            {
                InUse.TryRemove(tsPath, out _);
            }

            done.Set();
        });
        return done;
    }

    /// <summary>
    /// Waits up to 5 seconds; after that exit goes on and the capture may not be closed.
    /// </summary>
    public void StopForExit() => BeginStopForExit()?.Wait(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Drops a capture too small to keep; otherwise remuxes it to MP4 and
    /// keeps the MP4, or the stream file when the remux didn't work.
    /// </summary>
    private RecordingResult Finish(string tsPath, string channel, string? reason)
    {
        long size = File.Exists(tsPath) ? new FileInfo(tsPath).Length : 0;
        // Under 64 KiB (65536 bytes) the file is deleted and reported as failed, with the stop
        // reason when there is one.
        if (size < 65536)
        {
            // a fraction of a second before the stop - nothing worth keeping
            TryDelete(tsPath);
            return new RecordingResult(channel, null,
                reason ?? "Nothing was recorded.", Failed: true);
        }

        string mp4Path = UniquePath(Path.ChangeExtension(tsPath, null), ".mp4");
        // The MP4 is marked in use while being written, then released in the finally whatever the
        // outcome.
        InUse[mp4Path] = 0;
        try
        {
            if (Remux(tsPath, mp4Path))
            {
                TryDelete(tsPath);
                return new RecordingResult(channel, mp4Path, reason);
            }

            // A failed remux removes the partial MP4 and keeps the TS, so the recording still
            // survives.
            TryDelete(mp4Path);
        }
        finally
        {
            InUse.TryRemove(mp4Path, out _);
        }

        return new RecordingResult(channel, tsPath, reason);
    }

    /// <summary>
    /// Repackages the finished stream as MP4. No re-encoding - a recorded hour
    /// is gigabytes, and the picture is exactly what was written to disk.
    /// False when anything about it went wrong.
    /// </summary>
    private bool Remux(string tsPath, string mp4Path)
    {
        try
        {
            using var media = new Media(_libVLC, tsPath, FromType.FromPath);
            media.AddOption($":sout=#std{{access=file,mux=mp4,dst='{ChainPath(mp4Path)}'}}");
            media.AddOption(":sout-all");
            using var remuxer = new MediaPlayer(_libVLC);
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            remuxer.EndReached += (_, _) => ended.TrySetResult(true);
            remuxer.EncounteredError += (_, _) => ended.TrySetResult(false);
            if (!remuxer.Play(media))
            {
                return false;
            }

            // After 15 minutes without an end the remux counts as failed; an error event also
            // resolves it as false.
            bool done = ended.Task.Wait(RemuxTimeout) && ended.Task.Result;
            remuxer.Stop();
            // A remux is only accepted when the MP4 is over half the TS size: from a 2 GB TS, 800
            // MB is rejected.
            return done
                && File.Exists(mp4Path)
                && new FileInfo(mp4Path).Length > new FileInfo(tsPath).Length / 2;
        }
        catch (Exception ex)
        {
            CrashReporter.Handled(ex, "Remux failed");
            return false;
        }
    }
    private static readonly TimeSpan RemuxTimeout = TimeSpan.FromMinutes(15);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string SafeName(string channel)
    {
        // Quotes and braces are also replaced, as they would break the quoted dst in the sout
        // chain.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\'', '"', '{', '}' }).ToHashSet();
        string clean = string.Join(' ',
            new string(channel.Select(c => invalid.Contains(c) ? ' ' : c).ToArray())
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Cut to 80 characters, then trimmed again in case the cut ends on a space.
        if (clean.Length > 80)
        {
            clean = clean[..80].Trim();
        }

        return clean.Length > 0 ? clean : "Recording";
    }

    /// <summary>
    /// Adds " (2)", " (3)"... so a recording started earlier in the same
    /// minute is never overwritten.
    /// </summary>
    private static string UniquePath(string pathWithoutExtension, string extension)
    {
        string path = pathWithoutExtension + extension;
        int n = 2;
        // Probes " (2)", " (3)" upward until a free name turns up; files not yet on disk aren't
        // counted.
        while (File.Exists(path))
        {
            path = $"{pathWithoutExtension} ({n}){extension}";
            n++;
        }

        return path;
    }

    /// <summary>
    /// LibVLC's chain parser treats backslashes as escapes. Windows takes
    /// forward slashes just as well; an apostrophe, which would end the
    /// quoted dst, is escaped.
    /// </summary>
    private static string ChainPath(string path) => path.Replace('\\', '/').Replace("'", "\\'");

}

/// <summary>
/// How a recording ended: the file that was kept (null when none was), why it
/// stopped when the user didn't ask it to, and whether nothing was recorded.
/// </summary>
public sealed record RecordingResult(
    string Channel, string? Path, string? Reason, bool Failed = false);
