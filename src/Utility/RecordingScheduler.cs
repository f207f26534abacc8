/*
 * Keeps a start-ordered list of scheduled recordings, saves it as JSON under local app data, and
 * starts and stops a Recorder for each show as its time comes. A dispatcher timer calls Tick every
 * 10 seconds, and Add and Attach also call it directly. Tick removes shows past Stop + Tail,
 * starts shows within Lead of their start once a LibVLC instance is attached, and frees a slot or
 * marks the item waiting when no slot is free. Recorders report back through RecorderFinished. It
 * tells recorders the scheduler stopped itself (tracked in _stopping and counted in _saving) from
 * ones that ended on their own, which are retried after RetryDelay.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using LibVLCSharp.Shared;
using TVBrowser.Models;

namespace TVBrowser.Utility;

public sealed class RecordingScheduler
{
    public const int MaxSimultaneous = 3;

    /// <summary>
    /// A recorder may start from Start - Lead, one minute before the listed start.
    /// </summary>
    public static readonly TimeSpan Lead = TimeSpan.FromMinutes(1);
    /// <summary>
    /// An item, and its recorder, is kept until Stop + Tail, two minutes after the listed end. Load
    /// drops saved items that are already past that point.
    /// </summary>
    public static readonly TimeSpan Tail = TimeSpan.FromMinutes(2);

    /// <summary>
    /// After a failed start or an unexpected end, Tick leaves the item alone until this much time
    /// has passed.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TVBrowser", "scheduled-recordings.json");

    public ObservableCollection<ScheduledRecording> Items { get; } = [];

    // Every recording in the app, not only this scheduler's - the recordings you start
    // yourself count against the limit too.
    public Func<int> OtherRecordings { get; set; } = () => 0;

    // Scheduled shows, or recordings still being saved.
    public bool IsBusy => Items.Count > 0 || _saving > 0;

    // Unlike IsBusy, only what is being recorded right now - a show that is still to
    // start does not count.
    public bool IsRecordingAny => Items.Any(i => i.IsRecording);

    /// <summary>
    /// One line per item being recorded: its title and its stop time in local short-time format.
    /// Null when nothing is recording.
    /// </summary>
    public string? ActiveText => !IsRecordingAny ? null
        : string.Join("\n", Items.Where(i => i.IsRecording).Select(i => $"{i.Title} · until {i.Stop.LocalDateTime:t}"));

    /// <summary>
    /// Counts running recorders in _active rather than items, plus OtherRecordings. A recorder is
    /// taken out of _active before it is stopped, so one that is still saving no longer uses a
    /// slot.
    /// </summary>
    public int RecordingCount => _active.Count + OtherRecordings();

    public bool CanStartAnother => RecordingCount < MaxSimultaneous;

    public event EventHandler<RecordingResult>? RecordingFinished;
    public event EventHandler? Changed;

    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Maps an item id to its running recorder.
    /// </summary>
    private readonly Dictionary<Guid, Recorder> _active = [];
    /// <summary>
    /// The earliest time at which Tick may try to start that item again.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _retryAt = [];
    /// <summary>
    /// Recorders stopped on purpose, so RecorderFinished does not treat their end as a failure.
    /// </summary>
    private readonly HashSet<Recorder> _stopping = [];
    /// <summary>
    /// Stopped recorders that have not finished yet. This keeps IsBusy true while they save.
    /// </summary>
    private int _saving;
    private LibVLC? _libVLC;

    public RecordingScheduler(System.Windows.Threading.Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // Loaded before the timer starts, so the first tick already sees the saved items.
        Load();

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void Attach(LibVLC libVLC)
    {
        _libVLC = libVLC;
        // Starts any show that is already due, without waiting for the next tick.
        Tick();
    }

    public ScheduledRecording? Find(string url, DateTimeOffset start) =>
        Items.FirstOrDefault(i => i.Url == url && i.Start == start);

    // An already-scheduled show answers "nothing wrong" even though Add does not
    // schedule it again.
    public string? Add(M3UStream stream, Programme programme)
    {
        if (programme.Stop <= DateTimeOffset.Now)
            return "That show has already ended.";

        // The same url and start counts as the same show.
        if (Find(stream.url, programme.Start) != null)
            return null;

        var busiest = Busiest(programme.Start, programme.Stop);
        if (busiest != null && busiest.Count >= MaxSimultaneous)
            return $"Can't record more than {MaxSimultaneous} shows at once. Already recording then: {string.Join(", ", busiest)}.";

        var item = ScheduledRecording.For(stream, programme);
        var index = 0;
        // Inserts after every item that starts at the same time or earlier, so items with equal
        // starts keep the order they were added in.
        while (index < Items.Count && Items[index].Start <= item.Start)
            index++;
        Items.Insert(index, item);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        // A show that is already within Lead starts right away.
        Tick();
        return null;
    }

    // What this show could run into: the shows on the air at its start and at each
    // scheduled start while it runs, plus the recordings made outside the scheduler
    // when the show is already on.
    private List<string> Busiest(DateTimeOffset start, DateTimeOffset stop)
    {
        var now = DateTimeOffset.Now;
        // For a show that is already on, only the time from now on matters.
        var from = start < now ? now : start;

        var busiest = new List<string>();
        // The number of shows on the air only goes up at a start, so checking from and each start
        // inside the show finds the peak. Example: A runs 20:00–21:00 and B runs 20:30–22:00, and
        // a new show runs 20:15–21:30. The points checked are 20:15 (A) and 20:30 (A, B), so
        // busiest has 2 entries.
        foreach (var t in Items.Select(i => i.Start).Where(t => t > from && t < stop).Prepend(from))
        {
            var during = Items.Where(i => i.Start <= t && t < i.Stop).Select(i => i.Title).ToList();
            // t equals now only when the show has already begun.
            if (t == now && OtherRecordings() > 0)
                during.Add("the channel you're recording");
            if (during.Count > busiest.Count)
                busiest = during;
        }

        return busiest;
    }

    public void Cancel(ScheduledRecording item)
    {
        if (_active.Remove(item.Id, out var recorder))
            StopRecorder(recorder);

        _retryAt.Remove(item.Id);
        Items.Remove(item);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void CancelAllForExit()
    {
        StopForExit();
        Items.Clear();
        _retryAt.Clear();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void StopForExit()
    {
        _timer.Stop();

        // Recorders that return no wait handle are not waited on.
        var waiting = _active.Values.Select(r => r.BeginStopForExit()).OfType<ManualResetEventSlim>().ToList();
        _active.Clear();

        // All waits share one 5-second deadline. The first wait that runs out ends the whole exit
        // wait.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        foreach (var wait in waiting)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero || !wait.Wait(remaining))
                return;
        }
    }

    private void Tick()
    {
        var now = DateTimeOffset.Now;
        var changed = false;

        // Loops over a copy, because Items changes inside the loop. MakeRoom can also remove an
        // item that comes later in the copy, which is why Contains is checked.
        foreach (var item in Items.ToList())
        {
            if (!Items.Contains(item))
                continue;

            if (now >= item.Stop + Tail)
            {
                if (_active.Remove(item.Id, out var ended))
                {
                    item.IsRecording = false;
                    StopRecorder(ended);
                    Items.Remove(item);
                    changed = true;
                    continue;
                }

                Items.Remove(item);
                _retryAt.Remove(item.Id);
                changed = true;
                continue;
            }

            if (_active.ContainsKey(item.Id) || _libVLC == null || now < item.Start - Lead)
                continue;

            if (_retryAt.TryGetValue(item.Id, out var retryAt) && now < retryAt)
                continue;

            if (!CanStartAnother)
            {
                // Once a slot is freed, execution falls through and this item starts.
                if (MakeRoom(now))
                {
                    changed = true;
                }
                else
                {
                    // Already marked as waiting, so there is nothing new to save.
                    if (item.IsWaiting)
                        continue;

                    item.IsWaiting = true;
                    changed = true;
                    continue;
                }
            }

            var recorder = new Recorder(_libVLC, _dispatcher);
            var id = item.Id;
            // Captures this recorder, so RecorderFinished can ignore events from a recorder that
            // has since been replaced.
            recorder.Finished += (_, result) => RecorderFinished(id, recorder, result);

            // A non-null result from Start means it did not start, and the item is tried again
            // after RetryDelay.
            if (recorder.Start(item.ToStream(), item.Title + " - " + item.Channel) != null)
            {
                _retryAt[item.Id] = now + RetryDelay;
                continue;
            }

            _retryAt.Remove(item.Id);
            _active[item.Id] = recorder;
            item.IsWaiting = false;
            item.IsRecording = true;
            changed = true;
        }

        // Saves once and raises Changed once per tick, however many items changed.
        if (changed)
        {
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    // Frees a slot by stopping the recording whose show ended first - it is only
    // recording its tail by now.
    private bool MakeRoom(DateTimeOffset now)
    {
        // Only recordings whose show has ended and which are now in their Tail qualify. The one
        // that ended first goes, and if there is none nothing is stopped. Saving is left to Tick.
        var done = Items
            .Where(i => _active.ContainsKey(i.Id) && i.Stop <= now)
            .OrderBy(i => i.Stop)
            .FirstOrDefault();

        if (done == null)
            return false;

        _active.Remove(done.Id, out var recorder);
        done.IsRecording = false;
        StopRecorder(recorder!);
        Items.Remove(done);
        return true;
    }

    private void StopRecorder(Recorder recorder)
    {
        // Registered before Stop is called, so its Finished event is recognised as expected
        // whenever it arrives.
        _stopping.Add(recorder);
        _saving++;
        recorder.Stop();
    }

    private void RecorderFinished(Guid id, Recorder recorder, RecordingResult result)
    {
        // A recorder the scheduler stopped itself: it has only finished saving.
        if (_stopping.Remove(recorder))
        {
            _saving--;
        }
        else if (_active.TryGetValue(id, out var active) && ReferenceEquals(active, recorder))
        {
            // The current recorder ended on its own. The item stays in the list, so Tick starts it
            // again after RetryDelay if it is still before Stop + Tail.
            _active.Remove(id);
            var item = Items.FirstOrDefault(i => i.Id == id);
            if (item != null)
            {
                item.IsRecording = false;
                _retryAt[id] = DateTimeOffset.Now + RetryDelay;
            }
        }

        // Reported only when a file was written.
        if (result.Path != null)
            RecordingFinished?.Invoke(this, result);

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return;

            var loaded = JsonSerializer.Deserialize<List<ScheduledRecording>>(File.ReadAllText(FilePath)) ?? [];
            var now = DateTimeOffset.Now;
            // Skips shows already past their Tail and entries with no url, and restores start
            // order.
            foreach (var item in loaded.Where(i => i.Stop + Tail > now && !string.IsNullOrEmpty(i.Url)).OrderBy(i => i.Start))
                Items.Add(item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            BravoTra.Diagnostics.AppLog.Warn("Couldn't read the scheduled recordings: " + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Each save rewrites the whole list.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Items.ToList()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BravoTra.Diagnostics.AppLog.Warn("Couldn't save the scheduled recordings: " + ex.Message);
        }
    }
}
