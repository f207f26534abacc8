using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TVBrowser.Models;

namespace TVBrowser.Utility;

/// <summary>
/// Visits channels in the background to learn which are dead.
///
/// <see cref="StreamCheck.CheckAsync"/> makes the judgement for each channel;
/// the outcome is recorded in <see cref="ChannelHealth"/>.
///
/// Each worker checks one channel at a time and pauses between checks, and
/// none begins until a while after starting.
/// </summary>
public sealed class ChannelChecker
{
    private const int Workers = 4;

    // Saved every so many outcomes, so that a long run is not lost unrecorded.
    private const int SaveEvery = 25;

    /// <summary>How long before a channel's last check it is worth asking again.</summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(12);

    // One that failed is worth another look sooner - it is either broken for good,
    // or a hiccup that cost it an answer.
    public static readonly TimeSpan RecheckFailedAfter = TimeSpan.FromHours(1);

    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan BetweenChecks = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan NothingToCheckWait = TimeSpan.FromMinutes(1);
    private readonly HashSet<string> _checking = new();
    private readonly ChannelHealth _health;
    private readonly Dictionary<string, DateTime> _skipUntil = new();

    // When a check last got an answer. A missing answer only counts as a failure
    // while the network has been seen working.
    private DateTime _lastAnsweredUtc = DateTime.MinValue;

    private readonly Action<string> _changed;

    // Read at the moment of choosing, not captured at Start(), so that a listing
    // replaced in the meantime is followed.
    private readonly Func<IEnumerable<M3UStream>> _order;
    private CancellationTokenSource? _cancel;

    private int _unsaved;

    public ChannelChecker(ChannelHealth health, Func<IEnumerable<M3UStream>> order, Action<string> changed)
    {
        _health = health;
        _order = order;
        _changed = changed;
    }

    public bool IsRunning => _cancel != null;

    public void Start()
    {
        if (_cancel != null) return;
        _cancel = new CancellationTokenSource();

        // Started without awaiting; each worker ends itself on cancellation, and its other
        // exceptions are not observed here.
        for (var i = 0; i < Workers; i++) RunAsync(_cancel.Token);
    }

    public void Stop()
    {
        _cancel?.Cancel();
        // Nulled at once, so Start can run a fresh set of workers while the old ones are still
        // unwinding.
        _cancel = null;
        // Channels still in flight are forgotten, so a restart may pick one that an old worker is
        // finishing.
        _checking.Clear();
        _health.Flush();
    }

    /// <summary>Clears every attempt deferred so far. For a check that has been turned back on, which
    /// must not spend its first pass on the channels the last one was holding off from.</summary>
    public void Reset() => _skipUntil.Clear();

    private async Task RunAsync(CancellationToken cancel)
    {
        try
        {
            // No check runs for StartDelay after Start, and a Stop during it ends the worker.
            await Task.Delay(StartDelay, cancel);

            while (!cancel.IsCancellationRequested)
            {
                var channel = Next();
                if (channel == null)
                {
                    // Everything is still fresh, or nothing can be checked yet.
                    _health.Flush();
                    await Task.Delay(NothingToCheckWait, cancel);
                    continue;
                }

                var url = channel.url;
                // Marked before awaiting so the other workers' Next skips it; the finally unmarks
                // it even if the check throws.
                _checking.Add(url);

                StreamCheck.Outcome outcome;
                try
                {
                    outcome = await StreamCheck.CheckAsync(channel, cancel);
                }
                finally
                {
                    _checking.Remove(url);
                }

                // A check cut short by Stop is not recorded, so it is neither a failure nor an
                // answer.
                if (cancel.IsCancellationRequested) return;

                Record(url, outcome);

                await Task.Delay(BetweenChecks, cancel);
            }
        }
        catch (OperationCanceledException)
        {
            // Stop() cancels the token, which is how a worker is told to go away.
        }
    }

    private M3UStream? Next()
    {
        var now = DateTime.UtcNow;

        // Channels are taken in the listing's own order, so those listed first get checked first.
        foreach (var ch in _order())
        {
            if (_checking.Contains(ch.url)) continue;
            if (_skipUntil.TryGetValue(ch.url, out var hold) && hold > now) continue;

            // Any recorded failure shortens the recheck interval from 12 hours to 1.
            var max = _health.FailuresFor(ch.url) > 0 ? RecheckFailedAfter : RecheckAfter;
            if (_health.CheckedSince(ch.url, now - max)) continue;

            return ch;
        }
        return null;
    }

    private void Record(string url, StreamCheck.Outcome outcome)
    {
        var now = DateTime.UtcNow;

        switch (outcome)
        {
            case StreamCheck.Outcome.Answered:
                _lastAnsweredUtc = now;
                _health.CheckAnswered(url);
                break;

            case StreamCheck.Outcome.Refused:
                _health.CheckFailed(url);
                break;

            case StreamCheck.Outcome.NoAnswer:
                // Either dead, or the connection is down altogether. Dead only
                // counts while the network is plainly serving other things.
                if (now - _lastAnsweredUtc < NetworkSeenWorking)
                    _health.CheckFailed(url);
                else
                {
                    // Held off for a while rather than dialled again at once,
                    // for as long as the network stays down.
                    _skipUntil[url] = now + RetryUnanswered;
                    return;
                }
                break;

            // Any other outcome is deferred until DateTime.MaxValue, which only Reset clears.
            default:
                // Cannot be checked at all. Put them out of reach for good.
                _skipUntil[url] = DateTime.MaxValue;
                return;
        }

        // Only recorded outcomes reach the listener and the save count; deferrals return before
        // this.
        _changed(url);

        // Example: with SaveEvery 25, the 25th, 50th, ... recorded outcomes flush to disk.
        if (++_unsaved >= SaveEvery)
        {
            _unsaved = 0;
            _health.Flush();
        }
    }

    private static readonly TimeSpan RetryUnanswered = TimeSpan.FromMinutes(10);

    // If we have had an answer recently, a missing answer is the service, not our path to it.
    private static readonly TimeSpan NetworkSeenWorking = TimeSpan.FromMinutes(1);
}
