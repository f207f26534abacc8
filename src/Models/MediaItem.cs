/*
 * Wraps one LibVLC player for a single stream and its IsPlaying, IsVisible and Volume state.
 * Attach must run before anything can play: it creates the MediaPlayer once and routes all its
 * state events through one handler. Play builds a Media from the stream's URL with its HTTP
 * options and hands the actual play call to _player, which Stop and TogglePlay also use.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using TVBrowser.Utility;
using Media = LibVLCSharp.Shared.Media;

namespace TVBrowser.Models;

public partial class MediaItem : ObservableObject
{
    private LibVLC? _libVLC;
    private Media? _media;

    private readonly PlayerWorker _player = new();

    public MediaPlayer? MediaPlayer { get; private set; }

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private M3UStream? _m3UStream;

    [ObservableProperty]
    private bool _isPlaying;

    /// <summary>
    /// Kept even before a player exists, and applied again inside each Play's queued action.
    /// </summary>
    private int _volume;

    public int Volume
    {
        get => _volume;
        set
        {
            _volume = value;
            OnPropertyChanged(nameof(Volume));

            if (MediaPlayer != null)
            {
                MediaPlayer.Volume = _volume;
            }
        }
    }

    public void Attach(LibVLC libVLC)
    {
        // Only the first LibVLC is used; later calls do nothing.
        if (_libVLC != null)
        {
            return;
        }

        _libVLC = libVLC;
        MediaPlayer = new MediaPlayer(_libVLC);
        MediaPlayer.Playing += MediaPlayer_StateChanged;
        MediaPlayer.Paused += MediaPlayer_StateChanged;
        MediaPlayer.Stopped += MediaPlayer_StateChanged;
        MediaPlayer.EncounteredError += MediaPlayer_StateChanged;
        MediaPlayer.EndReached += MediaPlayer_StateChanged;

        // A stream that was already selected when this was created (the one remembered for
        // the next start, say) wouldn't otherwise be played until it's clicked again.
        if (IsVisible)
        {
            Play();
        }
    }

    /// <summary>
    /// Reads IsPlaying instead of using the event kind, and sets it on the UI dispatcher.
    /// </summary>
    private void MediaPlayer_StateChanged(object? sender, EventArgs e)
        => Application.Current?.Dispatcher.BeginInvoke(() => IsPlaying = MediaPlayer?.IsPlaying ?? false);

    [RelayCommand]
    public void Play(M3UStream m3UStream)
    {
        M3UStream = m3UStream;
        Play();
    }

    public void Play()
    {
        if (M3UStream == null || !StreamUrl.TryParse(M3UStream.url, out var source))
        {
            return;
        }

        // Set before the Attach check, so a stream chosen before Attach is started later by
        // Attach.
        IsVisible = true;

        if (_libVLC == null || MediaPlayer == null)
        {
            return;
        }

        // The previous media is kept here so the queued action can dispose it after the player
        // switches.
        var replaced = _media;
        _media = new Media(_libVLC, source);
        _media.AddOption(":rtsp-tcp");

        M3UStream.AddHttpOptions(_media);

        // A local copy, so the closure plays this media even if a later Play replaces _media.
        var media = _media;
        _player.Run(() =>
        {
            MediaPlayer!.Play(media);
            // The media played before is released once the player has moved on from it.
            replaced?.Dispose();
            MediaPlayer.Volume = _volume;
        });
    }

    /// <summary>
    /// Stops this player on its own thread.
    /// </summary>
    public void Stop()
    {
        var player = MediaPlayer;

        if (player != null)
        {
            _player.Run(() => player.Stop());
        }
    }

    [RelayCommand]
    private void Restart() => Play();

    [RelayCommand]
    private void TogglePlay()
    {
        if (MediaPlayer == null)
        {
            return;
        }

        // The choice is made from IsPlaying as read on the calling thread, before the action runs.
        if (MediaPlayer.IsPlaying)
        {
            _player.Run(() => MediaPlayer!.Pause());
        }
        else
        {
            _player.Run(() => MediaPlayer!.Play());
        }
    }
}
