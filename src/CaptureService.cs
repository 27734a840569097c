using System.Windows;
using System.Windows.Interop;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Ui;
using static Clip.Capture.Native;
using CaptureMode = Clip.Capture.CaptureMode;

namespace Clip;

/// <summary>
/// The one object the app runs on: it holds the library and the AI service, owns the tray icon
/// and the global hotkeys, and runs every capture. Each window gets it. Other areas add their
/// members in their own partial files.
/// </summary>
public sealed partial class CaptureService : IDisposable
{
    public CaptureService(ClipLibrary library)
    {
        Library = library;
        Ai = AiRouter.Create(AiSettings.Load());
    }

    public ClipLibrary Library { get; }

    public IAiService Ai { get; private set; }

    /// <summary>Asked before any capture starts; false = nothing happens. The start hands in the
    /// sign-in gate that also asks to sign in.</summary>
    public Func<bool> Gate { get; init; } = () => Setup.Account.Allowed;

    public event EventHandler? LibraryChanged;

    public void NotifyLibraryChanged() => LibraryChanged?.Invoke(this, EventArgs.Empty);

    // ---------------------------------------------------------------- hotkeys

    public sealed record HotkeySpec(CaptureMode Mode, string Label, string Default);

    /// <summary>The kinds of capture a hotkey can start, and their defaults.</summary>
    public static IReadOnlyList<HotkeySpec> Hotkeys { get; } = new HotkeySpec[]
    {
        new(CaptureMode.Capture, "Capture (as the capture bar is set)", "PrintScreen"),
        new(CaptureMode.Image, "Screenshot of an area", ""),
        new(CaptureMode.Video, "Record a video", ""),
        new(CaptureMode.Scrolling, "Scrolling capture", ""),
        new(CaptureMode.Text, "Grab text", ""),
        new(CaptureMode.FixedSize, "Exact size", ""),
        new(CaptureMode.MultiArea, "Multiple areas", ""),
        new(CaptureMode.Timed, "Timed screenshot", ""),
        new(CaptureMode.TimeLapse, "Time-lapse", ""),
        new(CaptureMode.Camera, "Record camera", "")
    };

    /// <summary>The saved hotkey of a mode (an empty one means none), else its default.</summary>
    public static string EffectiveHotkey(CaptureMode mode, AiSettings s) =>
        s.Hotkeys.TryGetValue(mode.ToString(), out var saved)
            ? saved
            : Hotkeys.FirstOrDefault(h => h.Mode == mode)?.Default ?? "";

    /// <summary>A hotkey as people read it: "PrintScreen" is "Print Screen".</summary>
    public static string ShortcutLabel(string hotkey) => hotkey.Replace("PrintScreen", "Print Screen");

    /// <summary>The first preset's hotkey id; the modes use 1, 2, 3… in the order of Hotkeys.</summary>
    private const int PresetHotkeyBase = 0xC140;

    private HwndSource? _messages;
    private readonly Dictionary<int, Func<Task>> _hotkeyActions = new();
    private readonly HashSet<string> _hotkeyFailures = new();

    /// <summary>The hidden window that receives WM_HOTKEY.</summary>
    public nint MessageWindow => (_messages ??= MakeMessageWindow()).Handle;

    /// <summary>Hotkey texts that Windows refused (another program holds them).</summary>
    public IReadOnlyCollection<string> HotkeyFailures => _hotkeyFailures;

    private HwndSource MakeMessageWindow()
    {
        var source = new HwndSource(new HwndSourceParameters("Solvivan messages") { WindowStyle = 0, ParentWindow = new IntPtr(-3) });
        source.AddHook(WndProc);
        return source;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0312 /* WM_HOTKEY */ && _hotkeyActions.TryGetValue((int)wParam, out var run))
        {
            handled = true;
            _ = run();
        }
        return IntPtr.Zero;
    }

    // ---------------------------------------------------------------- tray and notices

    private System.Windows.Forms.NotifyIcon? _tray;
    private Action? _balloonClick;

    /// <summary>Balloons shown so far.</summary>
    public int Notices { get; private set; }

    /// <summary>A notice from the tray icon; a click on it runs <paramref name="onClick"/>.</summary>
    public void Balloon(string title, string text, Action? onClick)
    {
        Notices++;
        _balloonClick = onClick;
        _tray?.ShowBalloonTip(8000, L.T(title), L.T(text), System.Windows.Forms.ToolTipIcon.None);
    }

    private bool _recording;

    /// <summary>A recording or a meeting is running (updates and news wait). The tray icon
    /// carries a red dot meanwhile.</summary>
    public bool IsRecording
    {
        get => _recording;
        internal set
        {
            _recording = value;
            if (_tray != null) _tray.Icon = AppIcons.Tray(value);
        }
    }

    /// <summary>True while the tray icon carries the red dot.</summary>
    public bool TrayShowsRecording => _tray != null && _recording;

    public void Dispose()
    {
        StopHold();
        if (_messages != null)
        {
            foreach (var id in _hotkeyActions.Keys) UnregisterHotKey(_messages.Handle, id);
            _hotkeyActions.Clear();
            _messages.Dispose();
            _messages = null;
        }
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }
}
