using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace TVBrowser.Utility;

/// <summary>
/// Presses polled off the controller (XInput) for everywhere a remote control
/// would be: the same on-screen prompts and keyboard bindings, plus spare
/// buttons. Every press behaves exactly like its key.
///
/// Slots where no controller was found are only asked again on the next
/// scan, every couple of seconds. Holding a direction repeats at the app's
/// key-repeat speed.
/// </summary>
public sealed class Gamepad
{
    /// <summary>
    /// Raised on the UI thread for every button as it's pressed - filtering to
    /// the right window and the current layer is the receiver's business.
    /// </summary>
    public event EventHandler<GamepadButton>? ButtonPressed;

    private readonly DispatcherTimer _poll = new(DispatcherPriority.Input)
        { Interval = TimeSpan.FromMilliseconds(30) };

    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(450);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(160);
    private const int MaxControllers = 4;
    private const short StickThreshold = 20000; // of 32767 - this isn't a game

    private readonly bool[] _connected = new bool[MaxControllers];
    private readonly HashSet<GamepadButton> _held = [];
    private DateTime _lastScan = DateTime.MinValue;
    private GamepadButton? _repeating;
    private DateTime _nextRepeat;
    private bool _unavailable;

    public Gamepad()
    {
        _poll.Tick += Poll;
    }

    public void Start() => _poll.Start();

    /// <summary>
    /// Everything released, so the stick isn't left meaning something when the
    /// window comes back.
    /// </summary>
    public void Stop()
    {
        // Clearing the held set means a button still down when Start is called again fires once.
        _poll.Stop();
        _held.Clear();
        _repeating = null;
    }

    private void Poll(object? sender, EventArgs e)
    {
        if (_unavailable)
        {
            return;
        }

        // the controller belongs to whichever window is in front: while
        // another app is, nothing here is pressed
        if (!IsAppInFront())
        {
            // Cleared so returning to the app counts a button still held as a fresh press, and no
            // repeat carries over from before.
            _held.Clear();
            _repeating = null;
            return;
        }

        DateTime now = DateTime.UtcNow;
        // Every scan, even an empty slot is asked again, so a controller plugged in shows up
        // within about two seconds; between scans only slots that answered last time are polled.
        bool scan = now - _lastScan >= ScanInterval;
        if (scan)
        {
            _lastScan = now;
        }

        // the D-pad doubles as the left stick: pushed past the dead zone is
        // the same above or below it
        var down = new HashSet<GamepadButton>();
        try
        {
            for (uint i = 0; i < MaxControllers; i++)
            {
                if (!_connected[i] && !scan)
                {
                    continue; // nothing's been plugged in; the next scan says
                }

                // Zero from XInputGetState means a controller answered in that slot; any other
                // code marks the slot empty until the next scan.
                _connected[i] = XInputGetState(i, out XINPUT_STATE state) == 0;
                if (_connected[i])
                {
                    AddButtons(state.Gamepad, down);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // no xinput1_4 on this machine: the whole driver stays off
            _unavailable = true;
            _poll.Stop();
            return;
        }

        // Only buttons not down on the previous tick are raised, so a held A fires once; a newly
        // pressed direction takes over the repeat from any older one.
        foreach (GamepadButton b in down)
        {
            if (!_held.Contains(b))
            {
                if (IsDirection(b))
                {
                    _repeating = b;
                    _nextRepeat = now + RepeatDelay;
                }

                Raise(b);
            }
        }
        // Replaced wholesale each tick: a button let go drops out here and can fire again on its
        // next press.
        _held.Clear();
        _held.UnionWith(down);

        // With a direction held, the first repeat comes 450 ms after the press, then one every 160
        // ms: held for one second, that is the press plus repeats at 450, 610, 770 and 930 ms.
        if (_repeating is { } direction)
        {
            if (!down.Contains(direction))
            {
                _repeating = null;
            }
            else if (now >= _nextRepeat)
            {
                _nextRepeat = now + RepeatInterval;
                Raise(direction);
            }
        }
    }

    private void Raise(GamepadButton button) => ButtonPressed?.Invoke(this, button);

    /// <summary>
    /// Relies on Up, Down, Left and Right being declared first in GamepadButton; reordering that
    /// enum changes what repeats.
    /// </summary>
    private static bool IsDirection(GamepadButton button) => button <= GamepadButton.Right;

    private static void AddButtons(XINPUT_GAMEPAD pad, HashSet<GamepadButton> down)
    {
        var b = (Buttons)pad.wButtons;
        // Above 20000 of 32767, roughly 61% of full travel, counts as pushed; nearer the middle
        // the stick is ignored.
        if (b.HasFlag(Buttons.DPadUp) || pad.sThumbLY > StickThreshold)
        {
            down.Add(GamepadButton.Up);
        }

        if (b.HasFlag(Buttons.DPadDown) || pad.sThumbLY < -StickThreshold)
        {
            down.Add(GamepadButton.Down);
        }

        if (b.HasFlag(Buttons.DPadLeft) || pad.sThumbLX < -StickThreshold)
        {
            down.Add(GamepadButton.Left);
        }

        if (b.HasFlag(Buttons.DPadRight) || pad.sThumbLX > StickThreshold)
        {
            down.Add(GamepadButton.Right);
        }

        if (b.HasFlag(Buttons.A))
        {
            down.Add(GamepadButton.A);
        }

        if (b.HasFlag(Buttons.B))
        {
            down.Add(GamepadButton.B);
        }

        if (b.HasFlag(Buttons.X))
        {
            down.Add(GamepadButton.X);
        }

        if (b.HasFlag(Buttons.Y))
        {
            down.Add(GamepadButton.Y);
        }

        if (b.HasFlag(Buttons.Start))
        {
            down.Add(GamepadButton.Start);
        }

        if (b.HasFlag(Buttons.Back))
        {
            down.Add(GamepadButton.Back);
        }
    }

    private static bool IsAppInFront()
    {
        nint foreground = GetForegroundWindow();
        if (foreground == nint.Zero)
        {
            return false;
        }

        // The return value is the thread id, which is not needed; only the owning process id is
        // compared.
        _ = GetWindowThreadProcessId(foreground, out uint pid);
        return (int)pid == Environment.ProcessId;
    }

    // XINPUT_GAMEPAD_* button bits
    [Flags]
    private enum Buttons : ushort
    {
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
    }

    /// <summary>
    /// Field order and sizes follow the native XInput structs; a change here misreads every field
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons; // a bitmask of the device digital buttons
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint dwUserIndex, out XINPUT_STATE pState);
}

/// <summary>The controller's buttons; the four directions come first, which Gamepad.IsDirection relies on.</summary>
public enum GamepadButton
{
    Up,
    Down,
    Left,
    Right,
    A,
    B,
    X,
    Y,
    Start,
    Back
}
