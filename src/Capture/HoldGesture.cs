using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static Clip.Capture.Native;

namespace Clip.Capture;

/// <summary>
/// Press and hold the left mouse button to capture. The press is held back from the program under
/// it: a short press, or one that moves away, is handed on as the ordinary click or drag it was.
/// Held on: the ring shows at a third of the hold time and fills; when it is full the capture
/// starts, and the button still held becomes the drag of the area. Over buttons and title bars the
/// hold takes <see cref="HoldMs"/>, over empty space the shorter <see cref="QuickMs"/>.
/// </summary>
public sealed class HoldGesture : IDisposable
{
    /// <summary>Marks the presses this class hands on, so its own hook lets them through.</summary>
    private const nint Replayed = 0x534F4C56;
    /// <summary>A press that moves further than this (pixels) is a drag, not a hold.</summary>
    private const int Slack = 8;

    private IntPtr _hook;
    private HookProc? _proc;
    private DispatcherTimer? _timer;
    private readonly Stopwatch _clock = new();
    private HoldRing? _ring;
    private System.Drawing.Point _at;
    private bool _pressed, _fired, _quick;
    private Task<bool>? _interactive;
    private readonly Dictionary<uint, string> _names = new();

    /// <summary>The full hold time (over buttons, title bars and the like), in milliseconds.</summary>
    public int HoldMs { get; set; } = 3000;

    /// <summary>The hold time over empty space.</summary>
    public int QuickMs { get; set; } = 1500;

    /// <summary>When the ring appears: after a third of the hold.</summary>
    public int RingAt => HoldMs / 3;

    /// <summary>Holds that started a capture.</summary>
    public int Triggers { get; private set; }

    public bool RingVisible => _ring?.IsVisible == true;

    /// <summary>Process names (without ".exe") where a hold does nothing.</summary>
    public HashSet<string> ExcludedApps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What was under the last press.</summary>
    public string LastTarget { get; private set; } = "";

    /// <summary>The screen as it was at the last press, before the press took effect.</summary>
    public BitmapSource? LastFrame { get; private set; }

    /// <summary>Whether the last hold that started a capture used the quick time.</summary>
    public bool LastQuick { get; private set; }
    /// <summary>When the last press went down (UTC).</summary>
    public DateTime LastPress { get; private set; }

    /// <summary>A full hold: the capture starts at this screen point (pixels).</summary>
    public event Action<System.Drawing.Point>? Triggered;

    /// <summary>False while holds do nothing (turned off in the settings, or a hold capture is running).</summary>
    internal bool Enabled { get; set; } = true;

    /// <summary>Asked on a right press; true takes the right-click (it reaches nothing else).</summary>
    public Func<bool>? RightClick { get; set; }

    /// <summary>The hold time at a point: the quick one over empty space, never longer than the full one.</summary>
    internal int LimitFor(bool quick) => quick ? Math.Min(QuickMs, HoldMs) : HoldMs;

    /// <summary>Where a press held this long stands: 0 nothing yet, 1 the ring shows, 2 the capture starts.</summary>
    internal int StageAt(long elapsedMs, bool quick)
    {
        var limit = LimitFor(quick);
        return elapsedMs >= limit ? 2 : elapsedMs >= limit / 3 ? 1 : 0;
    }

    /// <summary>A press that moved this far from where it began is a drag.</summary>
    internal static bool MovedAway(int dx, int dy) => Math.Abs(dx) > Slack || Math.Abs(dy) > Slack;

    /// <summary>The excluded apps as typed in the settings ("mspaint, krita.exe"): names without ".exe".</summary>
    internal static HashSet<string> AppNames(string? typed) =>
        new((typed ?? "").Split(',', ';', '\n')
            .Select(n => n.Trim().Trim('"'))
            .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
            .Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>Starts listening to the mouse (on the UI thread: the hook lives on its message loop).</summary>
    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = OnMouse;
        _hook = SetWindowsHookEx(14 /* WH_MOUSE_LL */, _proc, GetModuleHandle(null), 0);
        _timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _timer.Tick += (_, _) => Tick();
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _timer?.Stop();
        _ring?.Close();
        _ring = null;
        _pressed = _fired = false;
    }

    /// <summary>True for a press or release this gesture sends again after holding it back: other hooks saw it once already.</summary>
    internal static bool IsReplay(IntPtr lParam) => Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam).dwExtraInfo == Replayed;

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code < 0) return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        if (info.dwExtraInfo == Replayed) return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        var pt = new System.Drawing.Point(info.pt.X, info.pt.Y);
        switch ((int)wParam)
        {
            case 0x0201: // WM_LBUTTONDOWN
                if (!Enabled || _pressed || _fired || Excluded(pt)) break;
                _pressed = true;
                _at = pt;
                LastPress = DateTime.UtcNow;
                _clock.Restart();
                // The picture is taken and the target read right after the hook returns: the press is
                // held back, so the screen still shows the moment before it.
                _timer?.Dispatcher.BeginInvoke(new Action(Began), DispatcherPriority.Send);
                return 1;
            case 0x0200: // WM_MOUSEMOVE
                if (!_pressed || _fired || !MovedAway(pt.X - _at.X, pt.Y - _at.Y)) break;
                // A drag: the press goes on where it began, and the pointer to where it is now.
                Stop();
                Send((0x8000 | 0x4000 | 0x0001 | 0x0002, _at), (0x8000 | 0x4000 | 0x0001, pt));
                return 1;
            case 0x0202: // WM_LBUTTONUP
                if (_fired) { _fired = false; break; }
                if (!_pressed) break;
                // Let go before the capture: the click it was.
                Stop();
                Send((0x8000 | 0x4000 | 0x0001 | 0x0002, _at), (0x8000 | 0x4000 | 0x0001 | 0x0004, pt));
                return 1;
            case 0x0204: // WM_RBUTTONDOWN
                if (RightClick?.Invoke() != true) break;
                _rightTaken = true;
                return 1;
            case 0x0205: // WM_RBUTTONUP
                if (!_rightTaken) break;
                _rightTaken = false;
                return 1;
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private bool _rightTaken;

    private void Began()
    {
        if (!_pressed) return;
        try { LastFrame = ScreenCapture.CaptureVirtualScreen(); }
        catch (Exception) { LastFrame = null; }
        LastTarget = WindowUnder(new System.Windows.Int32Rect(_at.X, _at.Y, 1, 1));
        // UI Automation is asked off the UI thread: this app's own windows answer on it.
        var at = _at;
        _interactive = Task.Run(() => Interactive(at));
        _timer?.Start();
    }

    private void Tick()
    {
        if (!_pressed) { _timer?.Stop(); return; }
        if (_interactive is not { IsCompleted: true } known) return;
        _quick = !known.Result;
        var elapsed = _clock.ElapsedMilliseconds;
        switch (StageAt(elapsed, _quick))
        {
            case 1 when !RingVisible:
                _ring ??= new HoldRing();
                _ring.ShowAt(_at.X, _at.Y, TimeSpan.FromMilliseconds(Math.Max(1, LimitFor(_quick) - elapsed)));
                break;
            case 2:
                Stop();
                _fired = true;
                Triggers++;
                LastQuick = _quick;
                Triggered?.Invoke(_at);
                break;
        }
    }

    /// <summary>The press is over (handed on, or a capture started): no ring, no timer.</summary>
    private void Stop()
    {
        _pressed = false;
        _timer?.Stop();
        _ring?.Hide();
    }

    /// <summary>Over an excluded app.</summary>
    private bool Excluded(System.Drawing.Point p)
    {
        if (ExcludedApps.Count == 0) return false;
        var hwnd = GetAncestor(WindowFromPoint(new POINT { X = p.X, Y = p.Y }), GA_ROOT);
        GetWindowThreadProcessId(hwnd, out var pid);
        if (!_names.TryGetValue(pid, out var name))
        {
            try { using var proc = Process.GetProcessById((int)pid); name = proc.ProcessName; }
            catch (Exception) { name = ""; }
            _names[pid] = name;
        }
        return ExcludedApps.Contains(name);
    }

    /// <summary>True on buttons, links, fields, title bars and window edges; false on empty space.</summary>
    public static bool Interactive(System.Drawing.Point p)
    {
        var hwnd = GetAncestor(WindowFromPoint(new POINT { X = p.X, Y = p.Y }), GA_ROOT);
        if (hwnd == IntPtr.Zero) return false;
        // Outside the client area (title bar, its buttons, the frame) it is the window's own control.
        if (SendMessageTimeout(hwnd, 0x0084 /* WM_NCHITTEST */, IntPtr.Zero, (IntPtr)((p.Y << 16) | (p.X & 0xFFFF)),
                0x0002 /* SMTO_ABORTIFHUNG */, 100, out var hit) != IntPtr.Zero && hit >= 2 /* past HTCLIENT */)
            return true;
        try
        {
            var type = AutomationElement.FromPoint(new System.Windows.Point(p.X, p.Y)).Current.ControlType;
            return new[]
            {
                ControlType.Button, ControlType.SplitButton, ControlType.CheckBox, ControlType.RadioButton, ControlType.Hyperlink,
                ControlType.MenuItem, ControlType.MenuBar, ControlType.ListItem, ControlType.TreeItem, ControlType.TabItem,
                ControlType.ComboBox, ControlType.Edit, ControlType.Slider, ControlType.Spinner, ControlType.ScrollBar,
                ControlType.Thumb, ControlType.HeaderItem, ControlType.DataItem, ControlType.TitleBar
            }.Contains(type);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Hands on presses (flags, screen point), marked as this class's own.</summary>
    private static void Send(params (uint Flags, System.Drawing.Point At)[] moves)
    {
        var vs = ScreenCapture.VirtualScreen;
        var inputs = moves.Select(m => new INPUT
        {
            type = 0,
            mi = new MOUSEINPUT
            {
                dx = (int)((m.At.X - vs.X) * 65535L / Math.Max(1, vs.Width - 1)),
                dy = (int)((m.At.Y - vs.Y) * 65535L / Math.Max(1, vs.Height - 1)),
                dwFlags = m.Flags,
                dwExtraInfo = Replayed
            }
        }).ToArray();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    /// <summary>INPUT with its union sized for the largest member (KEYBDINPUT/HARDWAREINPUT are smaller).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public MOUSEINPUT mi; }

    [DllImport("user32.dll")] private static extern uint SendInput(uint n, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out nint result);
}
