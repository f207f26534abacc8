/*
 * Plays live TV streams and recordings through LibVLC, translates the player's events into the
 * view model's playback state, and runs a three-second watchdog that reconnects dropped, frozen or
 * silent streams, or hands a quiet feed to an ad-break wait instead. Every call into the player
 * goes through RunPlayer, whose pending-call counter lets the watchdog and the event handlers tell
 * a stop the window made itself from a real drop. The window also handles the keyboard and gamepad
 * shortcuts, the fading controls, true full screen, the maximise and video-host window hooks,
 * manual recording, and a tray mode that keeps recordings or TV sharing alive after the window
 * closes. The constructor wires the events, Window_Loaded creates the watchdog timer, and
 * ContentRendered starts LibVLC off the UI thread. AttachPlayer then plays any channel that was
 * picked in the meantime.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using BravoTra.Diagnostics;
using TVBrowser.Models;
using TVBrowser.Utility;
using Forms = System.Windows.Forms;

namespace TVBrowser
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Also the DataContext. It holds the selected stream, the playback state, volume and
        /// visibility flags that most methods here read and write.
        /// </summary>
        private MainWindowViewModel _viewModel;
        /// <summary>
        /// Null until AttachPlayer runs. Code that may run before then checks for null, and the
        /// rest goes through Player, which throws instead.
        /// </summary>
        private LibVLC? _libVLC;
        private LibVLCSharp.Shared.MediaPlayer? _mediaPlayer;
        /// <summary>
        /// The stall watchdog, created in Window_Loaded with a three-second interval. Every use
        /// dereferences it with "!", so those paths rely on Window_Loaded having run first.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// The player time seen at the previous watchdog tick plus one. A tick whose time isn't
        /// above it is treated as possibly stuck.
        /// </summary>
        private long _lastTime;
        /// <summary>
        /// The media for whatever is meant to be playing. After each await the watchdog compares it
        /// by reference to learn whether a new channel or a restart has replaced the one it was
        /// checking.
        /// </summary>
        private Media? _media;
        private Media? _playedMedia; // the last media handed to the player, only touched on its worker
        private readonly PlayerWorker _player = new PlayerWorker();
        /// <summary>
        /// The number of RunPlayer actions queued or running. Above zero means the player is
        /// mid-call, so a stop or zero time seen now may be the window's own doing.
        /// </summary>
        private int _playerCallsPending;
        /// <summary>
        /// Written from TimeChanged with Interlocked and read on the UI thread. PlayMedia sets it
        /// back to zero for each new media.
        /// </summary>
        private long _playerTime;
        /// <summary>
        /// Comes from LengthChanged and is cleared on each channel change. Above zero it switches
        /// on the position updates in TimeChanged and lets SeekBy work.
        /// </summary>
        private long _playerLength;
        private DateTime _lastSeek;
        /// <summary>
        /// A 0/1 flag that keeps at most one position update queued on the dispatcher.
        /// </summary>
        private int _positionUpdatePending;

        private LibVLCSharp.Shared.MediaPlayer Player => _mediaPlayer ?? throw new InvalidOperationException("The player hasn't started yet.");

        /// <summary>
        /// When the current attempt started. The 30-second startup timeout and the two-minute
        /// steady check are both measured from it.
        /// </summary>
        private DateTime _mediaStartedAt;
        /// <summary>
        /// The interval set here is replaced with ControlsHideTiming.Item1 each time ShowControls
        /// runs.
        /// </summary>
        private readonly DispatcherTimer _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private bool _controlsVisible;
        private Point? _lastMouseScreenPosition;
        private readonly Gamepad _gamepad = new Gamepad();
        /// <summary>
        /// The recorder for manual recordings, created in AttachPlayer. ToggleRecord refuses to
        /// start while it is still null.
        /// </summary>
        private Recorder? _recorder;
        private readonly DispatcherTimer _recordingClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private Forms.NotifyIcon? _tray;
        private bool _sharingInTray;
        private bool _exiting;
        /// <summary>
        /// Saved when full screen is entered and put back when it is left, along with _restoreState
        /// and _restoreResizeBorder.
        /// </summary>
        private Rect _restoreBounds;
        private WindowState _restoreState;
        private Thickness _restoreResizeBorder;

        /// <summary>
        /// Reconnects in the current run of drops. It goes back to zero after two minutes of steady
        /// play, after an ad break, or when the watchdog restarts.
        /// </summary>
        private int _reconnects;
        /// <summary>
        /// When the first reconnect of the run happened. KeepReconnecting measures the five minutes
        /// from this moment.
        /// </summary>
        private DateTime _droppedAt;
        /// <summary>
        /// Set once the clock has been seen above zero since the last restart. It tells a feed that
        /// dropped apart from one that never started.
        /// </summary>
        private bool _playedSinceRestart;
        /// <summary>
        /// The first tick at which the clock read zero after playing. It is cleared as soon as time
        /// is seen again.
        /// </summary>
        private DateTime? _timeZeroSince;
        /// <summary>
        /// Non-null while an ad-break wait is running. The watchdog, the Buffering and Stopped
        /// handlers, and ReconnectAfterDrop all stand aside while it is set.
        /// </summary>
        private CancellationTokenSource? _breakWatch;
        /// <summary>
        /// The displayed-picture count at the last check. -1 means no sample has been taken since
        /// the last restart.
        /// </summary>
        private int _lastDisplayed = -1;
        private DateTime _picturesMovedAt;

        /// <summary>
        /// With ticks three seconds apart, these bounds are only checked at tick granularity, so
        /// each one is noticed up to a tick late.
        /// </summary>
        private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ReconnectFor = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SteadyAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PictureStallTimeout = TimeSpan.FromSeconds(6);

        /// <summary>
        /// The stream whose play result hasn't been reported yet. ReportPlayResult clears it, so
        /// each try is reported at most once.
        /// </summary>
        private M3UStream? _triedStream;
        /// <summary>
        /// Volatile because TimeChanged reads it on the player's side while the UI thread sets and
        /// clears it.
        /// </summary>
        private volatile bool _awaitingFirstFrame;

        /// <summary>
        /// Win32 message ids and flags used by the window hooks, SetWindowPos and RedrawWindow.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const int WM_CTLCOLORSTATIC = 0x0138;
        private const int BLACK_BRUSH = 4;
        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        /// <summary>
        /// Win32 calls for the stock black brush, repainting, monitor lookup and window placement.
        /// </summary>
        [DllImport("gdi32.dll")] private static extern IntPtr GetStockObject(int fnObject);
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
        /// <summary>
        /// A half-second hover delay before the maximise button opens the snap layouts flyout. Each
        /// tick stops it, so it fires only once per hover.
        /// </summary>
        private readonly DispatcherTimer _snapLayoutsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        /// <summary>
        /// These structs are marshalled to and from Win32 memory, so their field order and types
        /// must keep the native layouts.
        /// </summary>
        private struct POINT { public int X, Y; }
        private struct RECT { public int Left, Top, Right, Bottom; }
        private struct WINDOWPOS
        {
            public IntPtr hwnd, hwndInsertAfter;
            public int x, y, cx, cy;
            public uint flags;
        }
        /// <summary>
        /// cbSize has to be filled in before GetMonitorInfo is called, and each caller here sets it
        /// with Marshal.SizeOf.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
        }
        private struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;

            // The last PiP stream, kept in the settings.
            var pip = MainWindowViewModel.TryDeserialize<M3UStream>(Properties.Settings.Default.LastPIPStream);
            // A saved stream without a URL isn't restored.
            if (pip != null && !string.IsNullOrEmpty(pip.url))
            {
                _viewModel.AddPIPItem(pip);
            }

            // The window's hook has to go in after the window has a handle.
            SourceInitialized += (_, __) =>
            {
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WindowProc);
            };
            // The flyout opens only if the pointer is still over the button when the delay ends,
            // and never in full screen.
            _snapLayoutsTimer.Tick += (_, __) =>
            {
                _snapLayoutsTimer.Stop();
                if (MaximizeRestoreButton.IsMouseOver && !_viewModel.IsFullScreen)
                {
                    WindowsLook.ShowSnapLayouts(new WindowInteropHelper(this).Handle);
                }
            };
            MaximizeRestoreButton.MouseEnter += (_, __) => { if (WindowsLook.SnapLayoutsOnHover) _snapLayoutsTimer.Start(); };
            MaximizeRestoreButton.MouseLeave += (_, __) => _snapLayoutsTimer.Stop();
            // Pressing the button cancels the pending flyout, so a click maximises without also
            // opening the flyout.
            MaximizeRestoreButton.PreviewMouseLeftButtonDown += (_, __) => _snapLayoutsTimer.Stop();
            StateChanged += OnStateChanged;

            // Keyboard shortcuts covering both the player and the channel list.
            PreviewKeyDown += OnShortcutKeyDown;

            ContentRendered += Window_ContentRendered;

            _idleTimer.Tick += IdleTimer_Tick;

            _viewModel.OsdRequested += (_, text) => ShowOsd(text);
            _viewModel.VideoSizeChanged += (_, __) => ApplyVideoSize();
            // Fit clears the crop and aspect overrides, so only Fill and Stretch depend on the
            // view's pixel proportions and need recomputing when it resizes.
            MainVideoView.SizeChanged += (_, e) =>
            {
                if (_viewModel.VideoSize != "Fit") ApplyVideoSize();
            };
            _gamepad.ButtonPressed += OnGamepadButton;

            Closing += MainWindow_Closing;
            // Shuts down the background work once the window has really closed, whether closed
            // directly or after leaving the tray.
            Closed += (_, __) =>
            {
                _gamepad.Stop();
                _viewModel.UpdateChannelChecks(false);
                _viewModel.UpdateTvShare(false);
                _recorder?.StopForExit();
                _viewModel.Scheduler.StopForExit();
                _tray?.Dispose();
                _tray = null;
            };

            _recordingClock.Tick += (_, __) => UpdateRecordingText();
            // Only matters while the window is in the tray. It refreshes the tooltip, and once
            // nothing is left to record and the TV isn't being shared, it quits.
            _viewModel.Scheduler.Changed += (_, __) =>
            {
                if (_tray == null) return;
                _tray.Text = TrayText();
                // Nothing left to record while waiting in the tray.
                if (!_viewModel.Scheduler.IsBusy && !_sharingInTray) ExitFromTray();
            };
            // A balloon is shown only while in the tray and only for a recording that produced a
            // file.
            _viewModel.Scheduler.RecordingFinished += (_, result) =>
            {
                if (_tray != null && result.Path != null)
                    _tray.ShowBalloonTip(6000, "Recording saved", Path.GetFileName(result.Path), Forms.ToolTipIcon.Info);
            };

            // The player commands are bound on the overlay, where the controls live.
            OverlayRoot.CommandBindings.Add(new CommandBinding(PlayerCommands.TogglePlay,
                (_, __) => TogglePlay()));
            OverlayRoot.CommandBindings.Add(new CommandBinding(PlayerCommands.Restart,
                (_, __) => RestartStream()));
            OverlayRoot.CommandBindings.Add(new CommandBinding(PlayerCommands.ToggleFullScreen,
                (_, __) => ToggleFullScreen()));
            OverlayRoot.CommandBindings.Add(new CommandBinding(PlayerCommands.ToggleRecord,
                (_, __) => ToggleRecord()));
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            // Full screen always sets WindowState to Normal, so reaching Maximized here means the
            // window was maximised some other way.
            bool maximized = WindowState == WindowState.Maximized;

            // Restoring from taskbar or Aero Shake must land on the desktop.
            if (maximized && _viewModel.IsFullScreen)
            {
                _viewModel.IsFullScreen = false;
                WindowChrome.GetWindowChrome(this).ResizeBorderThickness = _restoreResizeBorder;
                MainVideoView.Margin = new Thickness(3);
            }

            MaximizeRestoreIcon.Symbol = maximized
                ? Wpf.Ui.Controls.SymbolRegular.FullScreenMinimize24
                : Wpf.Ui.Controls.SymbolRegular.FullScreenMaximize24;
            MaximizeRestoreButton.ToolTip = maximized ? "Restore" : "Maximize";
        }

        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            // Keep the video host hidden and black until the video has content.
            MainVideoView.Opacity = 0;
            MainVideoView.Background = new SolidColorBrush(Colors.Black);
            Background = new SolidColorBrush(Colors.Black);

            // Created here but not started. RestartWatchdog starts it once a media has been handed
            // to the player.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += OnTimedEvent;
            // The view model's channel, volume and seek events are subscribed only here, once the
            // window has loaded.
            _viewModel.SetSourceChannel += ViewModel_SetSourceChannel; 
            _viewModel.SetVolume += ViewModel_SetVolume;
            _viewModel.SeekRequested += (_, position) => SeekTo(position);

            SetPlaybackState(PlaybackState.Idle, IdleMessage());
            ShowControls();
            _gamepad.Start();
        }

        // Loading the programmes takes a while, so it waits until the window is up.
        private async void Window_ContentRendered(object? sender, EventArgs e)
        {
            // Unsubscribed first so LibVLC is created only once, even if the content renders
            // again.
            ContentRendered -= Window_ContentRendered;
            _viewModel.StartLoading();

            LibVLC libVLC;
            try
            {
                // Core.Initialize and the LibVLC constructor run on the thread pool so the window
                // stays responsive while the native library loads. The two strings are passed to
                // LibVLC as its options.
                libVLC = await Task.Run(() =>
                {
                    Core.Initialize();
                    return new LibVLC("--aout=directsound", "--directx-use-sysmem");
                });
            }
            catch (Exception exception) when (exception is VLCException or DllNotFoundException or BadImageFormatException)
            {
                CrashReporter.Handled(exception, "LibVLC didn't start");
                SetPlaybackState(PlaybackState.Error, "The video player couldn't start. Reinstalling TVBrowser should fix it.");
                return;
            }

            AttachPlayer(libVLC);
        }

        /// <summary>
        /// Builds the player on the new LibVLC, subscribes to every player event, and gives the
        /// same LibVLC to the recorder, the scheduler, the PiP item and the TV restream. Last of
        /// all, it plays the channel if one is already selected.
        /// </summary>
        private void AttachPlayer(LibVLC libVLC)
        {
            _libVLC = libVLC;
            _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(libVLC);
            _mediaPlayer.EnableHardwareDecoding = true;
            // The amount of network input, in milliseconds, that LibVLC buffers ahead.
            _mediaPlayer.NetworkCaching = 5000;
            _mediaPlayer.TimeChanged += _mediaPlayer_TimeChanged;
            _mediaPlayer.Opening += _mediaPlayer_Opening;
            _mediaPlayer.Buffering += _mediaPlayer_Buffering;
            _mediaPlayer.Playing += _mediaPlayer_Playing;
            _mediaPlayer.Paused += _mediaPlayer_Paused;
            _mediaPlayer.Stopped += _mediaPlayer_Stopped;
            _mediaPlayer.EncounteredError += _mediaPlayer_EncounteredError;
            _mediaPlayer.EndReached += _mediaPlayer_EndReached;
            // Stored with Interlocked because the length is read on the UI thread for position and
            // seek maths.
            _mediaPlayer.LengthChanged += (s, e) => Interlocked.Exchange(ref _playerLength, e.Length);

            MainVideoView.MediaPlayer = _mediaPlayer;
            _mediaPlayer.Fullscreen = true;
            ApplyVideoSize();

            _recorder = new Recorder(libVLC, Dispatcher);
            _recorder.Finished += Recorder_Finished;

            // Reports the manual recorder as one running recording, so the scheduler can count it
            // with its own.
            _viewModel.Scheduler.OtherRecordings = () => _recorder?.IsRecording == true ? 1 : 0;
            _viewModel.Scheduler.Attach(libVLC);

            // Parses a local file for at most 5000 ms. A duration of zero or less gives null
            // instead of a length, and the media is disposed either way.
            _viewModel.ReadLength = async path =>
            {
                var media = new Media(libVLC, path, FromType.FromPath);
                try
                {
                    await media.Parse(MediaParseOptions.ParseLocal, 5000);
                    return media.Duration <= 0 ? (TimeSpan?)null : TimeSpan.FromMilliseconds(media.Duration);
                }
                finally
                {
                    media.Dispose();
                }
            };

            _viewModel.PIPItem.Attach(libVLC);
            _viewModel.TvShare.Restream.Attach(libVLC);
            PipPanel.Attach(_viewModel.PIPItem.MediaPlayer);

            // Applies the volume and mute that may have been set before the player existed.
            ApplyVolume();

            // The channel was picked while the player was still loading.
            if (_viewModel.SelectedChannelStream != null)
            {
                ViewModel_SetSourceChannel(this, EventArgs.Empty);
            }
        }

        private void ViewModel_SetVolume(object? sender, EventArgs e)
        {
            // The view model raises this when its volume or mute changes.
            ApplyVolume();
        }

        private void ApplyVolume()
        {
            // No player yet. AttachPlayer calls this again once there is one.
            if (_mediaPlayer == null) return;
            // The cast to int drops any fraction of the view model's volume.
            _mediaPlayer.Volume = (int)_viewModel.Volume;
            _mediaPlayer.Mute = _viewModel.IsMuted;
        }

        private async void OnTimedEvent(object? sender, EventArgs e)
        {
            // Stopped first so a tick can't run again while this one awaits. Paths that want more
            // watching start it again. Paths that hand over to a break wait or end in an error
            // leave it stopped.
            _timer!.Stop();
            // Captured so each check after an await can tell, by reference, whether a new channel
            // or restart has taken over.
            var media = _media;

            // The check is retried on the next tick, three seconds later.
            if (Volatile.Read(ref _playerCallsPending) > 0)
            {
                // The player is in the middle of a call and can't answer right now.
                _timer.Start();
                return;
            }

            // Any positive time marks the attempt as having played and clears the zero-time clock.
            long checkinTime = Interlocked.Read(ref _playerTime);
            if (checkinTime > 0) { _playedSinceRestart = true; _timeZeroSince = null; }

            if (media != null && checkinTime <= 0 && _playedSinceRestart)
            {
                // Time has gone back to zero after playing: the feed has dropped.
                var now = DateTime.UtcNow;
                // Keeps the first moment the clock was seen at zero. The stall is declared only
                // after more than six seconds of zero readings, which is two ticks later at the
                // earliest.
                _timeZeroSince ??= now;
                if (now - _timeZeroSince > PictureStallTimeout && Player.IsPlaying)
                {
                    if (TryWaitOutBreak(media, $"Time went back to {checkinTime} ms after playing")) return;

                    // The first drop always reconnects. Later drops reconnect only while the
                    // five-minute window from _droppedAt lasts.
                    if (_reconnects == 0 || KeepReconnecting())
                    {
                        PlayerLog.Write($"Time went back to {checkinTime} ms after playing; reconnecting");
                        media = RestartStalled();
                        // Gives the new attempt a second before checking that it is still current.
                        // The code then falls through to update _lastTime and restart the timer.
                        await Task.Delay(1000);
                        if (!ReferenceEquals(media, _media)) return;
                    }
                    else
                    {
                        PlayerLog.Write($"Time went back to {checkinTime} ms after {_reconnects} reconnects: isn't responding");
                        SetPlaybackState(PlaybackState.Error, "This stream isn't responding.");
                        // The timer is left stopped, so nothing is retried until the user or a new
                        // channel starts playback again.
                        RunPlayer(() => Player.Stop());
                        return;
                    }
                }
            }
            else if (media != null && checkinTime <= 0)
            {
                // Nothing has played since the stream was opened.
                if (DateTime.UtcNow - _mediaStartedAt > StartupTimeout
                    && _viewModel.PlaybackState is not (PlaybackState.Idle or PlaybackState.Paused or PlaybackState.Error))
                {
                    // With no earlier drop, _reconnects is zero and this is false, so a channel
                    // that never plays in 30 s goes straight to the error. After a drop, each
                    // reconnect gets another 30 s until five minutes from the first have passed.
                    if (KeepReconnecting())
                    {
                        if (TryWaitOutBreak(media, $"Reconnect {_reconnects} showed nothing in {StartupTimeout.TotalSeconds:0} s")) return;
                        PlayerLog.Write($"Reconnect {_reconnects} showed nothing in {StartupTimeout.TotalSeconds:0} s ({_viewModel.PlaybackState}); trying again");
                        media = RestartStalled();
                        await Task.Delay(1000);
                        if (!ReferenceEquals(media, _media)) return;
                        // Started explicitly here because this path returns before the shared
                        // restart at the end.
                        _timer.Start();
                        return;
                    }

                    PlayerLog.Write($"Nothing shown in {StartupTimeout.TotalSeconds:0} s ({_viewModel.PlaybackState}, {_reconnects} reconnects): isn't responding");
                    SetPlaybackState(PlaybackState.Error, "This stream isn't responding.");
                    RunPlayer(() => Player.Stop());

                    return;
                }
            }
            else if (media != null && _lastTime >= checkinTime && Player.IsPlaying)
            {
                // A second's wait, then an exact comparison, separates a slow clock from a frozen
                // one before reconnecting.
                await Task.Delay(1000);
                if (!ReferenceEquals(media, _media)) return;

                if (checkinTime == Interlocked.Read(ref _playerTime) && Player.IsPlaying)
                {
                    if (TryWaitOutBreak(media, $"Time stuck at {checkinTime} ms")) return;
                    PlayerLog.Write($"Time stuck at {checkinTime} ms ({_viewModel.PlaybackState}); reconnecting");
                    media = RestartStalled();
                    await Task.Delay(1000);
                    if (!ReferenceEquals(media, _media)) return;
                }
            }
            else if (media != null && PictureStalled(media))
            {
                if (TryWaitOutBreak(media, $"Picture stuck at {_lastDisplayed} frames while the time is {checkinTime} ms")) return;
                PlayerLog.Write($"Picture stuck at {_lastDisplayed} frames while the time is {checkinTime} ms; reconnecting");
                media = RestartStalled();
                await Task.Delay(1000);
                if (!ReferenceEquals(media, _media)) return;
            }
            else if (media != null && checkinTime > 0 && _reconnects > 0 && DateTime.UtcNow - _mediaStartedAt > SteadyAfter)
            {
                // Played steadily long enough for the next drop not to count as this
                // one's reconnect, so it gets the full five minutes again.
                PlayerLog.Write($"Playing steadily again after {_reconnects} reconnects");
                _reconnects = 0;
            }

            // The plus one means the next tick must read at least two milliseconds more to count
            // as moving. For example, 5000 ms now gives 5001, so a reading of 5001 next time still
            // looks stuck, while 5002 passes.
            _lastTime = Interlocked.Read(ref _playerTime) + 1;

            _timer.Start();
        }

        // The stream is dropping and the attempts are still coming, so the next
        // reconnect counts as one of them rather than as a new five minutes.
        private bool KeepReconnecting() => _reconnects > 0 && DateTime.UtcNow - _droppedAt < ReconnectFor;

        // Pluto streams go quiet during ad breaks; rather than reconnecting through one,
        // the playlist is watched until the show is back.
        private bool TryWaitOutBreak(Media media, string what)
        {
            // A wait already running answers for the caller, so the caller simply returns.
            if (_breakWatch != null) return true;
            // Recordings and streams AdBreak doesn't recognise by URL return false, so the caller
            // reconnects on its own.
            if (_viewModel.IsPlayingRecording) return false;
            var stream = _viewModel.SelectedChannelStream;
            if (stream == null || !AdBreak.IsPluto(stream.url)) return false;

            var watch = new CancellationTokenSource();
            _breakWatch = watch;
            // Not awaited. The task's own finally clears the field and disposes the token source.
            _ = WaitOutBreakAsync(media, stream, what, watch);
            return true;
        }

        /// <summary>
        /// Checks the stream's playlist for a break. With no break, it reconnects at once. With a
        /// break, it stops the player and shows a waiting message until the break ends or
        /// AdBreak.MaxWait passes, then reconnects with the count reset.
        /// </summary>
        private async Task WaitOutBreakAsync(Media media, M3UStream stream, string what, CancellationTokenSource watch)
        {
            var playlist = new AdBreak.Watch(stream);
            try
            {
                bool sawBreak = await playlist.StartAsync(watch.Token);
                // After each await, the wait gives up quietly if the channel changed or
                // CancelBreakWatch cancelled it.
                if (!ReferenceEquals(media, _media) || watch.IsCancellationRequested) return;

                if (!sawBreak)
                {
                    PlayerLog.Write(what + "; no ad break in the playlist, reconnecting");
                    // Cleared before restarting so that the state changes and player events the
                    // restart causes are handled normally.
                    EndBreakWatch(watch);
                    RestartStalled();
                    // The watchdog was left stopped when this wait began, so it must be started
                    // again here.
                    _timer!.Start();
                    return;
                }

                PlayerLog.Write(what + "; ad break in the playlist, waiting for the show");
                // The Stopped handler ignores this stop while _breakWatch is set, so the waiting
                // message isn't replaced by Idle.
                RunPlayer(() => Player.Stop());
                SetPlaybackState(PlaybackState.Connecting, "Ad break, back in a moment");

                bool finished = await playlist.WaitForEndAsync(watch.Token);
                if (!ReferenceEquals(media, _media) || watch.IsCancellationRequested) return;

                PlayerLog.Write(finished
                    ? "Ad break over; reconnecting"
                    : $"Still in an ad break after {AdBreak.MaxWait.TotalMinutes:0} minutes; reconnecting");

                // Whatever the break was, its own failures shouldn't count against the show.
                EndBreakWatch(watch);
                _reconnects = 0;
                RestartStalled();
                _timer!.Start();
            }
            catch (OperationCanceledException) { }
            finally
            {
                // EndBreakWatch clears the field only if it still holds this watch, so a newer
                // wait isn't cleared by an older one finishing.
                EndBreakWatch(watch);
                watch.Dispose();
            }
        }

        private void EndBreakWatch(CancellationTokenSource watch)
        {
            // Only the watch that is still current is cleared.
            if (ReferenceEquals(_breakWatch, watch)) _breakWatch = null;
        }

        private void CancelBreakWatch()
        {
            var watch = _breakWatch;
            if (watch == null) return;
            // Cleared before Cancel, so handlers that check _breakWatch go back to normal at once.
            _breakWatch = null;
            PlayerLog.Write("Ad break wait canceled");
            watch.Cancel();
        }

        // The new media is built first and the old one stopped in the same call, so the
        // player goes from one straight to the other.
        private Media RestartStalled()
        {
            // Falls back to the current media when a fresh one can't be built: no LibVLC, no
            // stream, or a URL that doesn't parse.
            var media = NewMediaForCurrent() ?? _media!;
            _media = media;
            // The post-increment means only the first reconnect of a run records _droppedAt.
            if (_reconnects++ == 0) _droppedAt = DateTime.UtcNow;
            _playedSinceRestart = false;
            _timeZeroSince = null;
            // Stop and Play are queued as one player action, so nothing can run between them.
            PlayMedia(media, stopFirst: true);
            // The TV restream is restarted on the same stream URL.
            _viewModel.TvShare.Restream.Restart(_viewModel.SelectedChannelStream?.url);
            // The second reconnect shows "Reconnecting… (try 2)".
            SetPlaybackState(PlaybackState.Connecting, _reconnects == 1 ? "Reconnecting…" : $"Reconnecting… (try {_reconnects})");
            _mediaStartedAt = DateTime.UtcNow;
            // Resets picture tracking so the new media's first sample counts as movement.
            _lastDisplayed = -1;
            _picturesMovedAt = DateTime.UtcNow;
            return media;
        }

        private Media? NewMediaForCurrent()
        {
            if (_libVLC == null) return null;
            // A recording is reopened from its file, while a stream is rebuilt from its URL with
            // the stream's HTTP options.
            if (_viewModel.PlayingRecording is RecordingFile recording)
                return new Media(_libVLC, recording.Path, FromType.FromPath);

            var stream = _viewModel.SelectedChannelStream;
            if (stream == null || !StreamUrl.TryParse(stream.url, out var uri)) return null;
            var media = new Media(_libVLC, uri);
            stream.AddHttpOptions(media);
            return media;
        }

        // A feed can keep its clock turning while the picture stands still, so time
        // rising isn't proof that anything is showing.
        private bool PictureStalled(Media media)
        {
            var now = DateTime.UtcNow;

            // Only ask about a picture that should be moving: not while it's paused, and
            // not while the player has said it can't show one at all.
            if (!Player.IsPlaying || _viewModel.PlaybackState != PlaybackState.Playing)
            {
                _picturesMovedAt = now;
                return false;
            }

            // The media's own count of pictures displayed so far. Any change since the last tick
            // counts as movement.
            int displayed = media.Statistics.DisplayedPictures;
            if (displayed != _lastDisplayed)
            {
                _lastDisplayed = displayed;
                _picturesMovedAt = now;
                return false;
            }

            // Before the first picture, the startup timeout takes care of it.
            return displayed > 0 && now - _picturesMovedAt > PictureStallTimeout;
        }

        private void RunPlayer(System.Action action)
        {
            // Counted before queuing and uncounted in finally, so the counter returns to zero even
            // when the action throws.
            Interlocked.Increment(ref _playerCallsPending);
            _player.Run(() =>
            {
                try { action(); }
                finally { Interlocked.Decrement(ref _playerCallsPending); }
            });
        }

        /// <summary>
        /// Runs entirely as one queued player action: an optional stop, play, release of the
        /// previous media, scale reset, then the time reset.
        /// </summary>
        private void PlayMedia(Media media, bool stopFirst = false)
        {
            RunPlayer(() =>
            {
                if (stopFirst) Player.Stop();
                Player.Play(media);
                // The media played before is released once the player has moved on from it.
                if (!ReferenceEquals(_playedMedia, media)) _playedMedia?.Dispose();
                _playedMedia = media;
                Player.Scale = 0f; // fit to the view
                // Zeroed after Play so the watchdog and the first-frame check start from nothing
                // for the new media.
                Interlocked.Exchange(ref _playerTime, 0);
            });
        }

        private void _mediaPlayer_Opening(object? sender, EventArgs e)
        {
            PlayerLog.Write("Opening");
            // The state change is marshalled onto the dispatcher with BeginInvoke.
            Dispatcher.BeginInvoke(() =>
            {
                // Leaves an existing Connecting message alone, so "Reconnecting… (try 2)" isn't
                // replaced by "Connecting…".
                if (_viewModel.PlaybackState != PlaybackState.Connecting)
                {
                    SetPlaybackState(PlaybackState.Connecting, "Connecting…");
                }
            });
        }

        private void _mediaPlayer_Buffering(object? sender, MediaPlayerBufferingEventArgs e)
        {
            // Copied before dispatching because the event args belong to the event call.
            float cache = e.Cache;
            Dispatcher.BeginInvoke(() =>
            {
                if (_viewModel.PlaybackState is PlaybackState.Paused or PlaybackState.Error) return;
                // During an ad-break wait the break message stays.
                if (_breakWatch != null) return;
                if (cache < 100)
                {
                    // The :0 format rounds, so a cache of 42.6 shows "Buffering 43%".
                    SetPlaybackState(PlaybackState.Buffering, $"Buffering {cache:0}%");
                }
                else if (_viewModel.PlaybackState == PlaybackState.Buffering && Player.IsPlaying)
                {
                    SetPlaybackState(PlaybackState.Playing, null);
                }
            });
        }

        // A recording ends for good; a stream that ends is asked for again.
        private void _mediaPlayer_EndReached(object? sender, EventArgs e)
        {
            PlayerLog.Write($"EndReached at {Interlocked.Read(ref _playerTime)} ms");
            Dispatcher.BeginInvoke(() =>
            {
                // Stream and recording endings are told apart by the view model's
                // IsPlayingRecording.
                UpdatePlayingFlags();
                if (_viewModel.PlaybackState == PlaybackState.Error) return;

                if (_viewModel.IsPlayingRecording)
                {
                    // Shows the bar at its end, for example "1:00:00 / 1:00:00" for an hour-long
                    // recording.
                    _viewModel.ShowPlaybackPosition(1, PlaybackTimeText(_playerLength, _playerLength));
                    SetPlaybackState(PlaybackState.Idle, "End of the recording.");
                }
                else if (!ReconnectAfterDrop())
                {
                    SetPlaybackState(PlaybackState.Error, "The stream ended.");
                }
            });
        }

        private void _mediaPlayer_EncounteredError(object? sender, EventArgs e)
        {
            PlayerLog.Write($"EncounteredError at {Interlocked.Read(ref _playerTime)} ms");
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePlayingFlags();
                // A reconnect that has started, or a break wait, answers the error. Only when
                // neither applies does the error show.
                if (ReconnectAfterDrop()) return;
                SetPlaybackState(PlaybackState.Error, "This stream isn't working right now.");
            });
        }

        // The stream has dropped, or VLC has given up on it; the channel is still what's
        // wanted, so it's asked for again until the attempts together come to five
        // minutes, after which the error is the answer.
        private bool ReconnectAfterDrop()
        {
            // No player, no media, a recording, or no selected stream: false, so the caller shows
            // its own end or error message.
            if (_media == null || _mediaPlayer == null) return false;
            if (_viewModel.IsPlayingRecording || _viewModel.SelectedChannelStream == null) return false;

            // A break being waited out already takes care of this.
            if (_breakWatch != null) return true;

            // A stop we did ourselves isn't a drop.
            if (_viewModel.PlaybackState == PlaybackState.Connecting && Volatile.Read(ref _playerCallsPending) > 0) return true;

            // The first failure of a run reconnects at once and starts the watchdog for the new
            // attempt.
            if (_reconnects == 0)
            {
                // A feed that fails before it has played anything isn't a drop.
                if (Interlocked.Read(ref _playerTime) <= 0 && !_playedSinceRestart) return false;

                if (TryWaitOutBreak(_media, "The stream ended or failed")) return true;
                RestartStalled();
                _timer!.Start();
                return true;
            }

            // Keep trying only while the five minutes last.
            if (!KeepReconnecting()) return false;

            // Doesn't reconnect here. The watchdog's startup branch makes the next attempt once 30
            // s have passed since _mediaStartedAt.
            PlayerLog.Write($"Reconnect {_reconnects} failed; trying again when {StartupTimeout.TotalSeconds:0} s are up");
            _viewModel.SetPlaybackState(PlaybackState.Connecting, $"Reconnecting… (try {_reconnects})");
            _timer!.Start();
            return true;
        }

        private void SetPlaybackState(PlaybackState state, string? message)
        {
            // Tell the library whether the stream being tried played.
            if (state == PlaybackState.Error)
            {
                ReportPlayResult(played: false);
            }
            else if (state == PlaybackState.Playing
                     && Interlocked.Read(ref _playerTime) > 0
                     && Volatile.Read(ref _playerCallsPending) == 0)
            {
                ReportPlayResult(played: true);
            }

            _viewModel.SetPlaybackState(state, message);
            // && binds tighter than ||, so the controls show for Paused or Error, or for Idle with
            // no channel selected or a recording playing.
            if (state is PlaybackState.Paused or PlaybackState.Error
                || state == PlaybackState.Idle
                && (_viewModel.SelectedChannelStream == null || _viewModel.IsPlayingRecording))
            {
                ShowControls();
            }
        }

        private string? IdleMessage()
        {
            // Null while providers are loading or when something is chosen, so no idle hint shows
            // then.
            return _viewModel.SelectedChannelStream == null
                   && !_viewModel.IsPlayingRecording
                   && !_viewModel.IsLoadingProviders
                ? "Choose a channel from the list."
                : null;
        }

        /// <summary>
        /// A user retry. It cancels any break wait and starts the current media again with the
        /// watchdog counters reset.
        /// </summary>
        private void RestartStream()
        {
            PlayerLog.Write("Retry");
            CancelBreakWatch();
            // With no media yet, the retry behaves like choosing the channel afresh.
            if (_media == null)
            {
                ViewModel_SetSourceChannel(this, EventArgs.Empty);
                return;
            }

            // Replays the same Media object. PlayMedia sees it is the one already played and
            // doesn't dispose it.
            PlayMedia(_media, stopFirst: true);
            SetPlaybackState(PlaybackState.Connecting, "Connecting…");
            RestartWatchdog();
        }

        private void RestartWatchdog()
        {
            // Clears every counter the watchdog uses, so the new attempt gets the full startup
            // timeout and a fresh five-minute window.
            _lastTime = 0;
            _reconnects = 0;
            _playedSinceRestart = false;
            _timeZeroSince = null;
            _mediaStartedAt = DateTime.UtcNow;
            _lastDisplayed = -1;
            _picturesMovedAt = DateTime.UtcNow;
            // Stopping and starting again restarts the three-second interval from now.
            _timer!.Stop();
            _timer.Start();
        }

        private void ReportPlayResult(bool played)
        {
            // Cleared even when there is nothing to report, so TimeChanged stops queuing
            // first-frame checks.
            _awaitingFirstFrame = false;
            var stream = _triedStream;
            if (stream == null) return;
            _triedStream = null;
            _viewModel.ReportPlayResult(stream, played);
        }

        /// <summary>
        /// Starts whatever the view model now selects: a recording, nothing, or a stream. It is
        /// also called again when the player finishes loading and when the window comes back from
        /// the tray.
        /// </summary>
        private async void ViewModel_SetSourceChannel(object? sender, EventArgs e)
        {
            // Any watch, break wait or pending play report from the previous channel is dropped
            // before the new one starts.
            _timer!.Stop();
            CancelBreakWatch();
            _triedStream = null;
            _awaitingFirstFrame = false;
            MainVideoView.Opacity = 0;
            Interlocked.Exchange(ref _playerLength, 0);

            // Recordings need LibVLC. Without it, this falls through to the stream checks below.
            if (_viewModel.PlayingRecording is RecordingFile recording && _libVLC != null)
            {
                _media = new Media(_libVLC, recording.Path, FromType.FromPath);
                _viewModel.ShowPlaybackPosition(0, "");
                PlayMedia(_media);
                SetPlaybackState(PlaybackState.Connecting, "Opening the recording…");
                ApplyVolume();
                // A short yield before clearing the blackout and starting the watchdog.
                await Task.Delay(10);
                _viewModel.VideoBlackoutOpacity = 0;
                RestartWatchdog();
                return;
            }

            if (_viewModel.SelectedChannelStream == null)
            {
                // Only stops when something was actually playing.
                if (_media != null && _mediaPlayer != null)
                {
                    _media = null;
                    RunPlayer(() => Player.Stop());
                }
                SetPlaybackState(PlaybackState.Idle, IdleMessage());
                return;
            }

            // The player isn't loaded yet. AttachPlayer calls this again once it is.
            if (_libVLC == null)
            {
                // Playback starts as soon as the player has loaded.
                SetPlaybackState(PlaybackState.Connecting, "Connecting…");
                return;
            }

            // Remembered so the first frame, or an error, can be reported against this stream.
            _triedStream = _viewModel.SelectedChannelStream;
            _awaitingFirstFrame = true;
            PlayerLog.Write("Channel: " + _viewModel.SelectedChannelStream.channel + " " + _viewModel.SelectedChannelStream.url);
            if (!StreamUrl.TryParse(_viewModel.SelectedChannelStream.url, out var uri))
            {
                // The channel's URL can't be parsed.
                _media = null;
                RunPlayer(() => Player.Stop());
                SetPlaybackState(PlaybackState.Error, "This channel's URL isn't valid.");
                return;
            }

            _media = new Media(_libVLC, uri);
            _viewModel.SelectedChannelStream.AddHttpOptions(_media);
            PlayMedia(_media);
            SetPlaybackState(PlaybackState.Connecting, "Connecting…");
            ApplyVolume();
            await Task.Delay(10);

            // As with recordings, the blackout is cleared and the watchdog started only after the
            // short yield.
            _viewModel.VideoBlackoutOpacity = 0;
            RestartWatchdog();
        }

        private void _mediaPlayer_Playing(object? sender, EventArgs e)
        {
            PlayerLog.Write("Playing");
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePlayingFlags();
                ApplyVideoSize();
                ApplyVolume();
                // A Playing event during buffering waits for the cache to fill. The Buffering
                // handler then moves to Playing.
                if (_viewModel.PlaybackState != PlaybackState.Buffering)
                {
                    SetPlaybackState(PlaybackState.Playing, null);
                }
            });
        }

        private void _mediaPlayer_Paused(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePlayingFlags();
                SetPlaybackState(PlaybackState.Paused, "Paused");
            });
        }

        private void _mediaPlayer_Stopped(object? sender, EventArgs e)
        {
            PlayerLog.Write("Stopped");
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePlayingFlags();
                // A stop made for an ad break keeps the break message.
                if (_breakWatch != null) return;
                if (_viewModel.PlaybackState == PlaybackState.Error) return;

                // The end of a recording keeps its own message.
                if (_viewModel.IsPlayingRecording && _viewModel.PlaybackState == PlaybackState.Idle) return;

                SetPlaybackState(PlaybackState.Idle, IdleMessage());
            });
        }

        private void UpdatePlayingFlags()
        {
            // Player is read here on the UI thread inside the dispatched handlers.
            _viewModel.IsPlaying = Player.IsPlaying;
            _viewModel.VideoBlackoutOpacity = Player.IsPlaying ? 0 : 1;
        }

        private void _mediaPlayer_TimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
        {
            // Runs for every clock update, so it only does atomic writes itself and dispatches
            // everything else.
            Interlocked.Exchange(ref _playerTime, e.Time);
            _viewModel.LastTime = e.Time;

            // The first time the clock moves, the stream being tried has played.
            if (e.Time > 0 && _awaitingFirstFrame)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // Checked again on the UI thread because a new media may have been queued
                    // since the event was raised.
                    if (_awaitingFirstFrame && Interlocked.Read(ref _playerTime) > 0
                        && Volatile.Read(ref _playerCallsPending) == 0)
                    {
                        ReportPlayResult(played: true);
                    }
                });
            }

            // Time moving means the stream is playing.
            if (e.Time > 0 && _viewModel.PlaybackState is PlaybackState.Connecting or PlaybackState.Buffering)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (_viewModel.PlaybackState is PlaybackState.Connecting or PlaybackState.Buffering)
                    {
                        SetPlaybackState(PlaybackState.Playing, null);
                    }
                });
            }

            // Recordings show their position, with at most one update queued at a time.
            long length = Interlocked.Read(ref _playerLength);
            // Exchange returns 0 only when no update is queued. Further clock updates skip the
            // dispatch until the queued one clears the flag.
            if (length > 0 && Interlocked.Exchange(ref _positionUpdatePending, 1) == 0)
            {
                long time = e.Time;
                Dispatcher.BeginInvoke(() =>
                {
                    Interlocked.Exchange(ref _positionUpdatePending, 0);
                    // A seek just made shows its own position for a second.
                    if (!_viewModel.IsPlayingRecording || DateTime.UtcNow - _lastSeek < TimeSpan.FromSeconds(1)) return;

                    // For example, 30 000 ms into a 120 000 ms recording gives 0.25.
                    _viewModel.ShowPlaybackPosition(Math.Clamp((double)time / length, 0, 1),
                        PlaybackTimeText(time, length));
                });
            }
        }

        private static string PlaybackTimeText(long time, long length)
        {
            return RecordingFile.FormatLength(TimeSpan.FromMilliseconds(time)) + " / "
                   + RecordingFile.FormatLength(TimeSpan.FromMilliseconds(length));
        }

        private void SeekTo(double position)
        {
            if (!_viewModel.IsPlayingRecording || _mediaPlayer == null) return;
            // For one second after this, clock updates won't move the bar back while the seek
            // takes effect.
            _lastSeek = DateTime.UtcNow;

            long length = Interlocked.Read(ref _playerLength);
            if (length > 0)
            {
                // Shown at once, before the player has moved.
                _viewModel.ShowPlaybackPosition(position, PlaybackTimeText((long)(position * length), length));
            }

            // Capped at 0.999, so seeking to the very end lands just short of it: on an hour-long
            // recording, about 3.6 s before the end.
            RunPlayer(() => Player.Position = (float)Math.Clamp(position, 0, 0.999));
        }

        private void SeekBy(TimeSpan delta)
        {
            long length = Interlocked.Read(ref _playerLength);
            if (length <= 0) return;

            // Clamped to the recording. For example, 5 s in with a 10 s step back gives 0.
            long time = Math.Clamp(Interlocked.Read(ref _playerTime) + (long)delta.TotalMilliseconds, 0, length);
            SeekTo((double)time / length);
            ShowOsd(PlaybackTimeText(time, length));
        }

        // The controls live in the overlay window above the video, so they stay
        // reachable when the video window takes the keyboard over.
        private void OverlayRoot_Loaded(object? sender, RoutedEventArgs e)
        {
            // The overlay is a separate window, so it gets its own shortcut handler and colour
            // hook. Removing each one before adding it keeps a repeated Loaded from subscribing
            // twice.
            var window = GetWindow(OverlayRoot);
            if (window != null && !ReferenceEquals(window, this))
            {
                window.PreviewKeyDown -= OnShortcutKeyDown;
                window.PreviewKeyDown += OnShortcutKeyDown;
                if (PresentationSource.FromVisual(window) is HwndSource source)
                {
                    source.RemoveHook(OverlayWindowProc);
                    source.AddHook(OverlayWindowProc);
                    // Forces a repaint so the hook's black brush is used straight away.
                    RedrawWindow(source.Handle, IntPtr.Zero, IntPtr.Zero,
                        RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN);
                }
            }
        }

        private void OverlayRoot_PreviewMouseMove(object? sender, MouseEventArgs e)
        {
            OnUserMouseMove(sender, e);
        }

        private void PipPanel_UserMouseMove(object? sender, MouseEventArgs e)
        {
            OnUserMouseMove(sender, e);
        }

        /// <summary>
        /// Shared by the overlay and the PiP panel. Positions are compared in screen coordinates,
        /// so the same pointer gives the same point in both.
        /// </summary>
        private void OnUserMouseMove(object? sender, MouseEventArgs e)
        {
            var element = (FrameworkElement)sender!;
            var currentScreen = element.PointToScreen(e.GetPosition(element));

            // Moving the pointer between windows synthesises tiny position changes.
            if (_lastMouseScreenPosition is Point last
                && Math.Abs(last.X - currentScreen.X) < 2 && Math.Abs(last.Y - currentScreen.Y) < 2)
            {
                return;
            }

            _lastMouseScreenPosition = currentScreen;
            ShowControls();
        }

        private void ShowControls()
        {
            // Every call restarts the hide countdown, even while the controls are already visible.
            _idleTimer.Stop();
            _idleTimer.Interval = _viewModel.ControlsHideTiming.Item1;
            _idleTimer.Start();

            if (_controlsVisible) return;

            _controlsVisible = true;
            OverlayRoot.ClearValue(FrameworkElement.CursorProperty);
            // Fading in takes 0.15 s. Fading out takes ControlsHideTiming.Item2.
            FadeControls(1, TimeSpan.FromSeconds(0.15));
        }

        private void HideControls()
        {
            _controlsVisible = false;
            // The pointer is hidden along with the controls.
            OverlayRoot.Cursor = Cursors.None;
            FadeControls(0, _viewModel.ControlsHideTiming.Item2);
        }

        // Fill crops and Stretch forces the picture to the panel's own proportions.
        private void ApplyVideoSize()
        {
            if (_mediaPlayer == null) return;

            int width = (int)Math.Round(MainVideoView.ActualWidth);
            int height = (int)Math.Round(MainVideoView.ActualHeight);
            string? ratio = null;
            if (width > 0 && height > 0)
            {
                // Reduced to lowest terms: a 1920 × 1080 view gives a divisor of 120 and the ratio
                // "16:9".
                int divisor = (int)System.Numerics.BigInteger.GreatestCommonDivisor(width, height);
                ratio = $"{width / divisor}:{height / divisor}";
            }

            // A view with no size yet falls back to Fit, which clears both overrides.
            string size = ratio == null ? "Fit" : _viewModel.VideoSize;
            _mediaPlayer.CropGeometry = size == "Fill" ? ratio : null;
            _mediaPlayer.AspectRatio = size == "Stretch" ? ratio : null;
        }

        private void FadeControls(double opacity, TimeSpan duration)
        {
            // Hidden controls stop taking input while they're transparent.
            var animation = new DoubleAnimation(opacity, duration);
            // One animation is shared by the channel list, header and transport bar.
            foreach (UIElement element in new UIElement[] { ChannelList, HeaderGrid, TransportBar })
            {
                // Set straight away, so fading controls stop taking input at the start of the
                // fade-out.
                element.IsHitTestVisible = opacity > 0;
                element.BeginAnimation(UIElement.OpacityProperty, animation);
            }
        }

        private void IdleTimer_Tick(object? sender, EventArgs e)
        {
            _idleTimer.Stop();
            // While something still needs the controls, the countdown starts again and is checked
            // at the next tick.
            if (ShouldKeepControlsVisible())
            {
                _idleTimer.Start();
                return;
            }
            HideControls();
        }

        private bool ShouldKeepControlsVisible()
        {
            // The pointer over a control, a mouse capture, a focused search, an open panel, or a
            // state with nothing playing all keep the controls up.
            return ChannelList.IsMouseOver
                   || HeaderGrid.IsMouseOver
                   || TransportBar.IsMouseOver
                   || Mouse.Captured != null
                   || ChannelList.IsSearchFocused
                   || _viewModel.SettingsVisibility == Visibility.Visible
                   || _viewModel.IsGuideVisible
                   || _viewModel.IsRecordingsVisible
                   || _viewModel.PlaybackState is PlaybackState.Idle or PlaybackState.Paused or PlaybackState.Error;
        }

        private void ShowOsd(string text)
        {
            OsdText.Text = text;
            // Shows the text at full opacity for 1.2 s, then fades it out by 1.7 s. A new call
            // replaces the running animation, so repeated presses restart the display.
            var animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2))));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.7))));
            OsdBorder.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void OverlayRoot_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling over a list or panel scrolls it instead of changing the volume.
            if (ChannelList.IsMouseOver || SettingsPanel.IsMouseOver || GuidePanel.IsMouseOver
                || RecordingsPanel.IsMouseOver)
            {
                return;
            }

            // A popup keeps its own scrolling.
            if (e.OriginalSource is DependencyObject source
                && PresentationSource.FromDependencyObject(source)?.RootVisual is { } root
                && root.GetType().Name == "PopupRoot")
            {
                return;
            }

            // Each wheel event moves the volume by 5, whatever the size of its delta.
            ChangeVolume(e.Delta > 0 ? 5 : -5);
            e.Handled = true;
        }

        private void ChangeVolume(int delta)
        {
            // Held between 0 and 100, so 98 plus 5 becomes 100.
            _viewModel.Volume = Math.Clamp(_viewModel.Volume + delta, 0, 100);
            ShowOsd($"Volume {_viewModel.Volume:0}%");
        }

        private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            // Single-letter shortcuts are skipped while a text box has the key, but the channel
            // keys and Escape still work there.
            bool typing = e.OriginalSource is TextBoxBase;

            // Esc first closes an open drop-down of the channel list.
            if (e.Key == Key.Escape && ChannelList.CloseDropDowns())
            {
                e.Handled = true;
                return;
            }

            // Ctrl+F goes to the search, in the guide as well as in the channel list.
            if (modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                FocusSearch();
                e.Handled = true;
                return;
            }

            // Only unmodified or shifted keys reach the shortcuts. Any other modifier leaves the
            // key to the focused control.
            switch (modifiers)
            {
                case ModifierKeys.None:
                case ModifierKeys.Shift:
                    // A key that's for a combo box, a menu entry or a slider must reach
                    // that control rather than being taken as a player or list shortcut.
                    if (e.OriginalSource is ComboBox or ComboBoxItem or MenuItem) return;
                    if (e.OriginalSource is Slider
                        && e.Key is Key.PageUp or Key.PageDown or Key.Left or Key.Up or Key.Right or Key.Down)
                    {
                        return;
                    }

                    switch (e.Key)
                    {
                        case Key.Escape:
                            GoBack();
                            break;
                        case Key.Up:
                        case Key.PageUp:
                            _viewModel.StepChannel(-1);
                            OnChannelChangedByKey();
                            break;
                        case Key.Down:
                        case Key.PageDown:
                            _viewModel.StepChannel(1);
                            OnChannelChangedByKey();
                            break;
                        case Key.Space when !typing:
                            TogglePlay();
                            break;
                        case Key.F when !typing:
                            ToggleFullScreen();
                            break;
                        // Enter on a focused button presses the button instead of toggling full
                        // screen.
                        case Key.Enter when !typing && e.OriginalSource is not ButtonBase:
                            ToggleFullScreen();
                            break;
                        case Key.G when !typing:
                            _viewModel.IsGuideVisible = !_viewModel.IsGuideVisible;
                            break;
                        case Key.M when !typing:
                            ToggleMute();
                            break;
                        // Both the numeric pad's divide key and the main keyboard's slash key open
                        // the search.
                        case Key.Divide when !typing:
                        case Key.Oem2 when !typing:
                            FocusSearch();
                            break;
                        case Key.Z when !typing:
                            _viewModel.CycleVideoSize();
                            break;
                        case Key.R when !typing:
                            ToggleRecord();
                            break;
                        case Key.S when !typing:
                            _viewModel.OpenSettings();
                            break;
                        case Key.V when !typing:
                            // Without the unlocked guide, V opens the guide instead of the
                            // recordings.
                            if (_viewModel.IsGuideUnlocked) _viewModel.ToggleRecordingsCommand.Execute(null);
                            else _viewModel.IsGuideVisible = true;
                            break;
                        case Key.C when !typing && _viewModel.SelectedChannelStream != null:
                            _viewModel.CopyStreamUrl(_viewModel.SelectedChannelStream);
                            break;
                        case Key.Left when !typing && _viewModel.IsPlayingRecording:
                            SeekBy(TimeSpan.FromSeconds(-10));
                            break;
                        case Key.Right when !typing && _viewModel.IsPlayingRecording:
                            SeekBy(TimeSpan.FromSeconds(10));
                            break;
                        // Back to the stream that was showing before this one.
                        case Key.Back when !typing:
                            _viewModel.PlayPreviousStream();
                            OnChannelChangedByKey();
                            break;
                        default:
                            // Keys that aren't shortcuts return unhandled and carry on to the
                            // focused control.
                            return;
                    }

                    e.Handled = true;
                    break;
            }
        }

        // Recording needs the unlocked guide.
        private void ToggleRecord()
        {
            if (!_viewModel.IsGuideUnlocked)
            {
                _viewModel.IsGuideVisible = true;
                return;
            }
            if (_recorder == null)
            {
                ShowOsd("The player is still starting");
                return;
            }
            // A second press stops a running recording. Recorder_Finished reports the result
            // later.
            if (_recorder.IsRecording)
            {
                _recorder.Stop();
                _recordingClock.Stop();
                _viewModel.IsRecording = false;
                ShowOsd("Saving the recording…");
                return;
            }

            var stream = _viewModel.SelectedChannelStream;
            if (stream == null)
            {
                ShowOsd("Choose a channel to record");
                return;
            }
            // The scheduler's limit counts the manual recording too, through OtherRecordings.
            if (!_viewModel.Scheduler.CanStartAnother)
            {
                ShowOsd("Already recording 3 shows, the most at once");
                return;
            }
            // Start returns an error message, or null once recording has begun.
            string? error = _recorder.Start(stream);
            if (error != null)
            {
                ShowOsd(error);
                return;
            }
            _viewModel.IsRecording = true;
            UpdateRecordingText();
            _recordingClock.Start();
            ShowOsd("Recording " + stream.channel);
        }

        private void UpdateRecordingText()
        {
            var recording = _recorder;
            if (recording == null || !recording.IsRecording) return;
            var elapsed = DateTime.UtcNow - recording.StartedUtc;
            _viewModel.RecordingText =
                $"{recording.Channel} · {(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }

        private void Recorder_Finished(object? sender, RecordingResult result)
        {
            // A new recording may already be running by the time this one finishes, and then the
            // clock and flag stay on.
            bool stillSaving = _recorder?.IsRecording == true;
            if (!stillSaving)
            {
                _recordingClock.Stop();
                _viewModel.IsRecording = false;
            }

            if (result.Failed || result.Path == null)
            {
                ShowOsd(result.Reason ?? "Nothing was recorded");
                return;
            }

            _viewModel.SavedRecording = new RecordingFile(result.Path);
            if (result.Reason != null) ShowOsd(result.Reason);

            // Refresh the list if it's open.
            if (_viewModel.IsRecordingsVisible) _viewModel.LoadRecordings();
        }

        // Sharing with the TV or pending recordings keep the application running.
        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Set by the tray, the prompt, AllowExit or CloseAfterCrash, so the window closes
            // without asking.
            if (_exiting) return;

            // Keeping the stream going for the TV is what's been asked for, so the
            // window goes to the tray instead.
            if (_viewModel.ShareWithTv && _viewModel.TvShareInTray)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(GoToTray);
                return;
            }

            // With nothing scheduled, the window simply closes.
            if (!_viewModel.Scheduler.IsBusy) return;

            e.Cancel = true;
            var items = _viewModel.Scheduler.Items;
            var first = items.FirstOrDefault();
            // For example, two items read "2 shows are set to record, starting with …".
            string about = first == null
                ? "A scheduled recording is still being saved."
                : items.Count == 1
                    ? $"\"{first.Title}\" is set to record ({first.StatusText})."
                    : $"{items.Count} shows are set to record, starting with "
                      + $"\"{first.Title}\" ({first.StatusText}).";

            var prompt = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Scheduled recordings",
                Content = about + "\n\nTVBrowser can keep running in the system tray to record them, and will"
                    + " close by itself when they're done. Or cancel them"
                    + " and close now (anything already recorded is kept).",
                PrimaryButtonText = "Keep recording in tray",
                SecondaryButtonText = "Cancel and close",
                CloseButtonText = "Don't close",
                MinWidth = 620,
                MaxWidth = 620
            };
            var result = await prompt.ShowDialogAsync();

            // "Don't close" and dismissing the dialog do nothing, so the window stays open.
            Dispatcher.BeginInvoke(() =>
            {
                if (result == Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    GoToTray();
                }
                else if (result == Wpf.Ui.Controls.MessageBoxResult.Secondary)
                {
                    // _exiting is set before Close so this handler lets the second close through.
                    _viewModel.Scheduler.CancelAllForExit();
                    _exiting = true;
                    Close();
                }
            });
        }

        /// <summary>Lets the window close without asking.</summary>
        public void AllowExit() => _exiting = true;

        /// <summary>
        /// Stops everything the window runs and hides it, each step on its own so that
        /// one failing doesn't keep the rest from running.
        /// </summary>
        public void CloseAfterCrash()
        {
            _exiting = true;

            foreach (var action in new System.Action[]
            {
                () => _timer?.Stop(),
                () => _idleTimer.Stop(),
                CancelBreakWatch,
                () => _gamepad.Stop(),
                () => _viewModel.UpdateChannelChecks(false),
                () => _viewModel.UpdateTvShare(false),
                () => { if (_mediaPlayer != null) RunPlayer(() => Player.Stop()); },
                () => { if (_viewModel.PIPItem.IsVisible) _viewModel.PIPItem.Stop(); },
                () => { var overlay = GetWindow(OverlayRoot); if (overlay != null && !ReferenceEquals(overlay, this)) overlay.Hide(); },
                Hide,
            })
            {
                try { action(); }
                catch (Exception exception) { AppLog.Warn("Closing after the crash", exception); }
            }
        }

        /// <summary>
        /// Keeps the application running in the tray after the window is closed.
        /// </summary>
        private void GoToTray()
        {
            // Already in the tray. A second call would create another icon.
            if (_tray != null) return;

            // Recording and sharing don't need the window, so the rest stops.
            _sharingInTray = _viewModel.ShareWithTv && _viewModel.TvShareInTray;
            _gamepad.Stop();
            _viewModel.UpdateChannelChecks(false);
            if (!_sharingInTray) _viewModel.UpdateTvShare(false);
            _timer!.Stop();
            CancelBreakWatch();
            _idleTimer.Stop();
            if (_mediaPlayer != null) RunPlayer(() => Player.Stop());
            if (_viewModel.PIPItem.IsVisible) _viewModel.PIPItem.Stop();

            Hide();
            var overlay = GetWindow(OverlayRoot);
            if (overlay != null && !ReferenceEquals(overlay, this)) overlay.Hide();

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open TVBrowser", null, (_, __) => Dispatcher.BeginInvoke(RestoreFromTray));
            // Captured now to choose the balloon text. The menu's Opening handler keeps the Quit
            // text current afterwards.
            bool recording = _viewModel.Scheduler.IsBusy;
            var quit = (Forms.ToolStripMenuItem)menu.Items.Add(QuitText(), null, (_, __) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _viewModel.Scheduler.CancelAllForExit();
                    ExitFromTray();
                });
            });
            menu.Opening += (_, e) =>
            {
                // The recording can end while the menu is closed.
                quit.Text = QuitText();
            };

            // The icon is loaded from the application's resources, and the stream is disposed when
            // this method returns.
            using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/TVBrowser.ico"))!.Stream;
            _tray = new Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(stream),
                Text = TrayText(),
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.MouseClick += (_, e) =>
            {
                // Only a left click restores. The right button opens the menu.
                if (e.Button == Forms.MouseButtons.Left) Dispatcher.BeginInvoke(RestoreFromTray);
            };
            if (_sharingInTray)
            {
                _tray.ShowBalloonTip(8000, "TVBrowser is still sharing with your TV",
                    "Click the icon to open it, or right-click it to quit.", Forms.ToolTipIcon.Info);
            }
            else if (recording)
            {
                _tray.ShowBalloonTip(8000, "TVBrowser is still recording",
                    "It closes by itself when the scheduled recordings are done. Click the icon to open it.",
                    Forms.ToolTipIcon.Info);
            }
        }

        private string QuitText()
        {
            // With nothing scheduled, the tray can only be held up by sharing.
            if (!_viewModel.Scheduler.IsBusy) return "Stop sharing with the TV and quit";
            return _sharingInTray
                ? "Stop sharing, cancel scheduled recordings and quit"
                : "Cancel scheduled recordings and quit";
        }

        // Windows caps the tray's own tooltip at 127 characters.
        private string TrayText()
        {
            var items = _viewModel.Scheduler.Items;
            var recording = items.FirstOrDefault(i => i.IsRecording);
            string text = recording != null
                ? "TVBrowser - recording " + recording.Title
                : _sharingInTray
                    ? "TVBrowser - sharing with your TV"
                    : items.FirstOrDefault() is { } next
                        ? $"TVBrowser - next recording: {next.Title}, {next.Start.LocalDateTime:t}"
                        : "TVBrowser - saving a recording";
            // Long titles are cut to 117 characters plus "...", making 120 in all.
            return text.Length <= 120 ? text : text[..117] + "...";
        }

        private void RestoreFromTray()
        {
            // Does nothing unless the window is in the tray.
            if (_tray == null) return;
            _tray.Visible = false;
            _tray.Dispose();
            // Disposing the tray icon leaves its menu and picture, and each tray visit makes new ones.
            _tray.ContextMenuStrip?.Dispose();
            _tray.Icon?.Dispose();
            _tray = null;

            _sharingInTray = false;
            Show();
            var overlay = GetWindow(OverlayRoot);
            if (overlay != null && !ReferenceEquals(overlay, this)) overlay.Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();

            // Everything GoToTray stopped is started again: gamepad, channel checks, TV share,
            // controls, the channel itself and the PiP item.
            _gamepad.Start();
            _viewModel.UpdateChannelChecks(true);
            _viewModel.UpdateTvShare(true);
            ShowControls();
            // The player was stopped, so the channel starts again.
            ViewModel_SetSourceChannel(this, EventArgs.Empty);
            if (_viewModel.PIPItem.IsVisible) _viewModel.PIPItem.Play();
        }

        private void ExitFromTray()
        {
            if (_exiting) return;
            // Set before Close so the Closing handler doesn't prompt again.
            _exiting = true;
            _tray?.Dispose();
            _tray = null;
            Close();
        }

        /// <summary>Shows the window again, whether it has ended up in the tray or at the bottom of the pile.</summary>
        public void BringToFront()
        {
            // From the tray, the full restore also restarts playback.
            if (_tray != null) { RestoreFromTray(); return; }
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        // Esc goes back one step at a time: closing a view or clearing a search, and
        // last of all leaving full screen.
        private void GoBack()
        {
            // Each press undoes one thing only, in the order recordings, guide, settings, search,
            // full screen.
            if (ChannelList.CloseDropDowns()) return;

            if (_viewModel.IsRecordingsVisible)
            {
                _viewModel.IsRecordingsVisible = false;
            }
            else if (_viewModel.IsGuideVisible)
            {
                // A focused guide filter is cleared first, and the guide closes only when
                // ClearFilter returns false or the filter isn't focused.
                if (!GuidePanel.IsFilterFocused || !GuidePanel.ClearFilter())
                    _viewModel.IsGuideVisible = false;
            }
            else if (_viewModel.SettingsVisibility == Visibility.Visible)
            {
                _viewModel.CloseSettings();
            }
            else if (ChannelList.IsSearchFocused)
            {
                // When ClearSearch returns false, focus moves off the search to the overlay
                // window.
                if (!ChannelList.ClearSearch()) Keyboard.Focus(GetWindow(OverlayRoot));
            }
            else if (_viewModel.IsFullScreen)
            {
                ToggleFullScreen();
            }
        }

        private void ToggleMute()
        {
            _viewModel.ToggleMute();
            ShowOsd(_viewModel.IsMuted ? "Muted" : $"Volume {_viewModel.Volume:0}%");
        }

        /// <summary>Up and down change the channel, left and right the volume; A plays or pauses, B goes back, X returns to the previous stream, Y shows the guide, Start goes full screen and Back mutes.</summary>
        private void OnGamepadButton(object? sender, GamepadButton button)
        {
            switch (button)
            {
                case GamepadButton.Up:
                    _viewModel.StepChannel(-1);
                    OnChannelChangedByKey();
                    break;
                case GamepadButton.Down:
                    _viewModel.StepChannel(1);
                    OnChannelChangedByKey();
                    break;
                case GamepadButton.Left:
                    ChangeVolume(-5);
                    break;
                case GamepadButton.Right:
                    ChangeVolume(5);
                    break;
                case GamepadButton.A:
                    TogglePlay();
                    break;
                case GamepadButton.B:
                    GoBack();
                    break;
                case GamepadButton.X:
                    _viewModel.PlayPreviousStream();
                    OnChannelChangedByKey();
                    break;
                case GamepadButton.Y:
                    _viewModel.IsGuideVisible = !_viewModel.IsGuideVisible;
                    break;
                case GamepadButton.Start:
                    ToggleFullScreen();
                    break;
                case GamepadButton.Back:
                    ToggleMute();
                    break;
            }
        }

        private void OnChannelChangedByKey()
        {
            var stream = _viewModel.SelectedChannelStream;
            // With no channel selected there is nothing to name.
            if (stream == null) return;
            ShowOsd(stream.channel);
        }

        // In the guide the search is its filter; otherwise it's the channel list's.
        private void FocusSearch()
        {
            // The guide grid takes the search over from the channel list while it is shown.
            if (_viewModel.IsGuideGridShown)
            {
                GuidePanel.FocusFilter();
                return;
            }
            ShowControls();
            ChannelList.FocusSearch();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e) => ToggleMaximize();

        private void ExitButton_Click(object sender, RoutedEventArgs e) => Close();

        private void OverlayRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click on the overlay toggles full screen. The header marks its own clicks
            // handled, so they don't get here.
            if (e.ClickCount == 2) ToggleFullScreen();
        }

        private void HeaderGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled so the overlay's double-click doesn't also toggle full screen.
            e.Handled = true;
            if (_viewModel.IsFullScreen) return;

            if (e.ClickCount == 2) ToggleMaximize();
            else DragMove();
        }

        private void ToggleMaximize()
        {
            // In full screen, the maximise button leaves full screen instead of maximising.
            if (_viewModel.IsFullScreen)
            {
                ToggleFullScreen();
            }
            else
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
        }

        private void TogglePlay()
        {
            if (_mediaPlayer == null) return;
            // In an error or during a break wait, play restarts the stream, which also cancels the
            // wait.
            if (_viewModel.PlaybackState == PlaybackState.Error || _breakWatch != null)
            {
                RestartStream();
            }
            else if (Player.IsPlaying)
            {
                RunPlayer(() => Player.Pause());
            }
            else
            {
                RunPlayer(() => Player.Play());
            }
        }

        private void ToggleFullScreen()
        {
            // A pending snap layouts flyout mustn't open over the full-screen window.
            _snapLayoutsTimer.Stop();

            var chrome = WindowChrome.GetWindowChrome(this);
            if (_viewModel.IsFullScreen)
            {
                _viewModel.IsFullScreen = false;
                chrome.ResizeBorderThickness = _restoreResizeBorder;
                MainVideoView.Margin = new Thickness(3);
                Left = _restoreBounds.Left;
                Top = _restoreBounds.Top;
                Width = _restoreBounds.Width;
                Height = _restoreBounds.Height;
                WindowState = _restoreState;
                ShowControls();
                return;
            }

            // Go truly fullscreen rather than maximised.
            var hwnd = new WindowInteropHelper(this).Handle;
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // If the monitor can't be read, nothing changes and the window stays as it is.
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info)) return;

            _restoreState = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            // A maximised or minimised window saves WPF's RestoreBounds, so leaving full screen
            // returns to its normal size.
            _restoreBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            _restoreResizeBorder = chrome.ResizeBorderThickness;
            _viewModel.IsFullScreen = true;
            // Set to Normal before SetWindowPos so the window can cover the whole monitor rather
            // than the work area.
            WindowState = WindowState.Normal;
            chrome.ResizeBorderThickness = new Thickness(0);
            MainVideoView.Margin = new Thickness(0);

            // rcMonitor covers the whole screen including the taskbar, unlike rcWork.
            var screen = info.rcMonitor;
            SetWindowPos(hwnd, IntPtr.Zero, screen.Left, screen.Top,
                screen.Right - screen.Left, screen.Bottom - screen.Top, SWP_NOZORDER | SWP_FRAMECHANGED);

            _idleTimer.Stop();
            HideControls();
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The video window's brush, sent just before it's painted.
            if (msg == WM_CTLCOLORSTATIC) return BlackVideoHost(ref handled);

            // WPF's maximise ignores the taskbar and can leave a sliver off-screen.
            if (msg == WM_GETMINMAXINFO)
            {
                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                    var work = info.rcWork;
                    var mon = info.rcMonitor;
                    // Positions are relative to the monitor's origin. A 48-pixel taskbar on the
                    // left of a monitor at 0 gives an X of 48. A monitor at 1920 with no taskbar
                    // on that side gives 0.
                    mmi.ptMaxPosition.X = work.Left - mon.Left;
                    mmi.ptMaxPosition.Y = work.Top - mon.Top;
                    mmi.ptMaxSize.X = work.Right - work.Left;
                    mmi.ptMaxSize.Y = work.Bottom - work.Top;
                    Marshal.StructureToPtr(mmi, lParam, false);
                }
            }

            // A maximised window that's moved fills the work area of the monitor it lands on.
            if (msg == WM_WINDOWPOSCHANGING && IsZoomed(hwnd))
            {
                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                // Only positions that carry both a move and a size are adjusted. A move-only or
                // size-only change passes through as it is.
                if ((pos.flags & (SWP_NOMOVE | SWP_NOSIZE)) == 0)
                {
                    // The window's centre picks the monitor, so a maximised window dragged mostly
                    // onto another screen fills that screen's work area.
                    var centre = new POINT { X = pos.x + pos.cx / 2, Y = pos.y + pos.cy / 2 };
                    var monitor = MonitorFromPoint(centre, MONITOR_DEFAULTTONEAREST);
                    var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                    if (GetMonitorInfo(monitor, ref info))
                    {
                        var work = info.rcWork;
                        pos.x = work.Left;
                        pos.y = work.Top;
                        pos.cx = work.Right - work.Left;
                        pos.cy = work.Bottom - work.Top;
                        Marshal.StructureToPtr(pos, lParam, false);
                    }
                }
            }
            return IntPtr.Zero;
        }

        // Answers the video host's colour request with a black brush.
        private static IntPtr BlackVideoHost(ref bool handled)
        {
            handled = true;
            // A stock object, owned by the system, so nothing here frees it.
            return GetStockObject(BLACK_BRUSH);
        }

        private static IntPtr OverlayWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The overlay window answers only the colour request and leaves every other message to
            // WPF.
            return msg != WM_CTLCOLORSTATIC ? IntPtr.Zero : BlackVideoHost(ref handled);
        }
    }
}
