using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Clip.Ui;
using Media = System.Windows.Media;

namespace Clip;

/// <summary>
/// One panel for a selection: pick Screenshot or Video, then what to capture.
/// Two faces in one card; the hidden face keeps its space, so the card never changes size.
/// </summary>
public sealed partial class AllInOneChooser : Window
{
    string? _choice;
    Action? _picked;                // what the session listens to
    readonly Border _card;
    bool _finishing;
    bool _closed;
    readonly Dictionary<string, Button> _buttons = new();
    bool _begun;
    TaskCompletionSource<string?>? _next;
    internal event Action? BackRequested;                 // the user pressed Back
    internal static Rect LastBounds { get; private set; } // where the last panel sat

    public static string? Ask(Int32Rect area, int lastSeconds = 0, System.Drawing.Point? pointer = null, bool bug = false)
    {
        var panel = new AllInOneChooser(area, lastSeconds, pointer, bug, true);
        panel.ShowDialog();                  // Escape or clicking away closes it with no choice
        AskedDelay = panel.DelaySeconds;
        return panel._choice;
    }

    /// <summary>The timer picked on the last asking panel: seconds to wait before the picture.</summary>
    internal static int AskedDelay { get; private set; }

    /// <summary>Attach the panel to a selection, as the session does.</summary>
    public static AllInOneChooser Begin(Int32Rect area, int lastSeconds = 0, System.Drawing.Point? pointer = null,
        bool bug = false, Action<AllInOneChooser>? onBegin = null)
    {
        var panel = new AllInOneChooser(area, lastSeconds, pointer, bug, false);
        onBegin?.Invoke(panel);
        var frame = new System.Windows.Threading.DispatcherFrame();
        // This handler runs once: Choose clears _picked before calling it.
        panel._picked = () => frame.Continue = false;
        panel._begun = true;
        panel.Closed += (_, _) => frame.Continue = false;
        panel.Show();
        // PushFrame runs a nested message loop, so Begin returns only after _picked fires or
        // Closed fires; the panel is still open when a choice ends the frame.
        System.Windows.Threading.Dispatcher.PushFrame(frame); // until a choice, Escape, or closing
        return panel;
    }

    /// <summary>Place the panel beside the point you released, centred on it, inside the
    /// work area with a small margin, flipped above when there's no room below.</summary>
    internal static Point Place(Rect selection, Size size, Point pointer, Rect work)
    {
        // The panel goes below the release point when it sits in the lower half of the selection
        // and above it otherwise, keeping clear of the middle. For example, with a selection at
        // top 100 and height 400, a pointer at Y 350 puts the top at 364.
        double top = pointer.Y >= selection.Top + selection.Height / 2 ? pointer.Y + 14 : pointer.Y - 14 - size.Height;
        if (top + size.Height > work.Bottom)
            top = pointer.Y - 14 - size.Height;                                    // flip above the release point
        // When the panel fits neither above nor below, it goes below if it can, or else is pinned
        // so its bottom meets the work area's bottom edge.
        if (top < work.Top)
            top = Math.Min(pointer.Y + 14, work.Bottom - size.Height);             // below, else the nearest edge
        // The Math.Max guard keeps the clamp range valid when the panel is wider than the work
        // area; in that case it sits at the left margin.
        return new Point(Math.Clamp(pointer.X - size.Width / 2, work.Left + 4, Math.Max(work.Left + 4, work.Right - size.Width - 4)), top);
    }
    public string? Choice => _choice;
    public Point Centre => new(Left + ActualWidth / 2, Top + ActualHeight / 2);
    public Rect Bounds => new(Left, Top, ActualWidth, ActualHeight);
    internal bool Attached                  // the session sets this once the panel shows
    {
        get => _attached;
        set { _attached = value; if (value && _backQueued) { _backQueued = false; Dispatcher.BeginInvoke(new Action(Back), System.Windows.Threading.DispatcherPriority.Background); } }
    }
    public void Selected(string? key)
    {
        foreach (var k in new[] { "Last", "Bug" })
            if (_buttons.TryGetValue(k, out var b)) { BarKit.Light(b, k == key); b.Opacity = key == null || k == key ? 1 : .7; }
    }

    readonly Int32Rect _area;
    bool _attached;
    bool _backQueued;              // Back pressed before the session attached the panel
    readonly StackPanel _picWays;
    readonly StackPanel _vidWays;
    bool _video;
    bool _gif;
    readonly bool _asking;

    internal string? WorkingText { get; private set; }
    internal string? VideoWay { get; private set; }
    internal Button ScreenshotKind { get; }
    internal Button VideoKind { get; }
    internal Button OptionsButton { get; }
    internal Button CaptureButton { get; }
    internal Button RecordButton { get; }
    internal ContextMenu? OptionsMenu { get; private set; }
    internal bool IsVideo => _video;
    internal bool IsGif => _gif;
    /// <summary>
    /// A video never reports a delay, even when a timer was set while on Screenshot.
    /// </summary>
    internal int DelaySeconds => _video ? 0 : _timer;     // images only
    internal void TimerDone() { _timer = 0; Refresh(); }  // the timed shot was taken
    internal Button Way(string key) => _buttons[key];
    internal event Action? Changed;

    internal void SetKind(bool video)
    {
        if (_video == video) return;
        _video = video;
        Refresh();
        if (_begun && _choice != null && !Choose(video ? "Ready" : "Image"))
        {
            // SetKind returns false from Choose when begun and nothing waits, so the kind flips
            // back and the faces match the kind the session is really using.
            _video = !video;                              // routing fell through: show the kind in force
            Refresh();
        }
    }

    internal void SetVideoWay(string way)
    {
        VideoWay = way;
        Refresh();
    }

    void Pref(Action<Ai.AiSettings> change)
    {
        var s = Ai.AiSettings.Load();
        change(s);
        s.Save();
        Refresh();
    }

    internal void Record() => Choose(_gif ? "Gif" : "Video");

    void ShowTimerMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _buttons["Timer"], Placement = PlacementMode.Bottom, VerticalOffset = 6 };
        foreach (var seconds in new[] { 3, 5, 10 })
        {
            var item = new MenuItem { Header = L.T($"In {seconds} seconds"), Tag = $"{seconds}" };
            // Picking a delay answers at once. The asking panel returns "Image" (the delay in
            // AskedDelay); the session panel asks for "Retake" so the same selection is shot again.
            item.Click += (_, _) => { _timer = seconds; Refresh(); Choose(_asking ? "Image" : "Retake"); };
            menu.Items.Add(item);
        }
        TimerMenu = menu;
        menu.IsOpen = true;
    }

    int _timer;
    internal ContextMenu? TimerMenu { get; private set; }

    internal double CardWidth => _card.ActualWidth;          // the card's drawn width
    /// <summary>
    /// The picture keeps the selection's aspect at a width of at least 200 and is clamped to
    /// 110..240. For example, a card 418 wide and a 1600x900 selection give 400*900/1600 = 225.
    /// Max(1, …) avoids dividing by a zero width.
    /// </summary>
    internal double PictureHeight =>
        System.Math.Clamp(System.Math.Max(200, CardWidth - 18) * _area.Height / System.Math.Max(1, _area.Width), 110, 240);

    void Refresh()
    {
        var s = Ai.AiSettings.Load();
        BarKit.DressKind(ScreenshotKind, !_video);
        BarKit.DressKind(VideoKind, _video);
        // Hidden, not Collapsed, keeps both faces' space so the card does not resize when the kind
        // changes.
        _picWays.Visibility = _video ? Visibility.Hidden : Visibility.Visible;
        _vidWays.Visibility = _video ? Visibility.Visible : Visibility.Hidden;
        BarKit.Light(_buttons["Timer"], _timer > 0);
        BarKit.TileLabel(_buttons["Timer"]).Text = _timer > 0 ? $"{_timer} s" : L.T("Timer");
        if (_asking)      // the setup face
        {
            CaptureButton.Visibility = _video ? Visibility.Hidden : Visibility.Visible;
            RecordButton.Visibility = _video ? Visibility.Visible : Visibility.Hidden;
            BarKit.MainLabel(RecordButton).Text = L.T(_gif ? "Record GIF" : "Record");
            BarKit.Light(_buttons["Camera"], s.Capture.Camera);
            BarKit.Light(_buttons["Mic"], s.Capture.Microphone);
            BarKit.Light(_buttons["Notes"], s.RecordNotes);
        }
        else              // the capture face while the selection is up
        {
            foreach (var k in new[] { "Area", "Window", "Screen" })
                BarKit.Light(_buttons[k], k == VideoWay);
        }
        Changed?.Invoke();
    }

    void ShowOptions()
    {
        var s = Ai.AiSettings.Load();
        var menu = new ContextMenu { PlacementTarget = OptionsButton, Placement = PlacementMode.Bottom, VerticalOffset = 6 };
        void Check(string text, bool on, Action<Ai.AiSettings> flip)
        {
            var item = new MenuItem { Header = L.T(text), IsCheckable = true, IsChecked = on, Tag = text, StaysOpenOnClick = true };
            // The settings are reloaded on each click, so the toggle flips the stored value rather
            // than the value seen when the menu opened.
            item.Click += (_, _) => { var st = Ai.AiSettings.Load(); flip(st); st.Save(); Refresh(); };
            menu.Items.Add(item);
        }
        if (!_video)
            Check("Also copy to the clipboard", s.Capture.CopyToClipboard, st => st.Capture.CopyToClipboard = !st.Capture.CopyToClipboard);
        else
        {
            Check("Computer sound", s.Capture.SystemAudio, st => st.Capture.SystemAudio = !st.Capture.SystemAudio);
            Check("Show mouse pointer", s.Capture.VideoCursor, st => st.Capture.VideoCursor = !st.Capture.VideoCursor);
            Check("Highlight pointer", s.RecordHighlightCursor, st => st.RecordHighlightCursor = !st.RecordHighlightCursor);
            Check("Show clicks", s.RecordShowClicks, st => st.RecordShowClicks = !st.RecordShowClicks);
            Check("3-second countdown", s.RecordCountdown, st => st.RecordCountdown = !st.RecordCountdown);
            Check("Do Not Disturb", s.RecordQuiet, st => st.RecordQuiet = !st.RecordQuiet);
            Check("Dim the rest of the screen", s.RecordDim, st => st.RecordDim = !st.RecordDim);
            menu.Items.Add(new Separator());
            var gif = new MenuItem
            {
                Header = L.T("Record as GIF (no sound)"), IsCheckable = true, IsChecked = _gif,
                Tag = "Record as GIF", StaysOpenOnClick = true
            };
            // The GIF choice lives only on this panel and is not saved to the settings.
            gif.Click += (_, _) => { _gif = gif.IsChecked; Refresh(); };
            menu.Items.Add(gif);
        }
        OptionsMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>Resolve the waiter (or hand the pick to the session). False if the panel was begun
    /// and nothing waits for a choice yet.</summary>
    bool Choose(string key)
    {
        // Begin hands the pick to the session here: clearing _picked first means only the first
        // choice pops the dispatcher frame; later choices go to NextChoiceAsync waiters.
        if (_picked is { } doneFn)
        {
            _choice = key;
            _picked = null;
            doneFn();
            return true;
        }
        if (_next is { } waiting)
        {
            // Repeating the current choice while attached is swallowed so the waiter stays
            // pending; "Retake" always resolves because a second retake is a new request.
            if (key == _choice && Attached && key != "Retake") return true;   // the button you're already on: nothing to do
            _choice = key;
            _next = null;
            waiting.TrySetResult(key);
            return true;
        }
        // A begun panel is never closed here; closing is left to the session.
        if (_begun) return false;                                // begun, but nothing waits yet
        _choice = key;
        Close();
        return true;
    }
    /// <summary>The user asked to clear the selection while the panel isn't working.</summary>
    internal event Action? ClearRequested;
    internal bool IsWorking => WorkingText != null;
    /// <summary>Close the panel by flying it into the tray.</summary>
    internal Task FlyAwayAsync()
    {
        // Guards against a second close or animation when a fly-away or finish is already running.
        if (_finishing || _closed) return Task.CompletedTask;
        _finishing = true;
        return ToTray.Fly(this, () => Close(), 260);
    }
    internal void Clear() { if (!IsWorking) ClearRequested?.Invoke(); }
    /// <summary>Same as pressing Back.</summary>
    internal void GoBack() => Back();
    void Back()
    {
        if (_finishing) return;
        // While the panel is begun and idle, Back from video only switches the same panel back to
        // Screenshot and keeps the selection.
        if (_video && _begun && WorkingText == null) { SetKind(false); return; }   // same selection, back to a screenshot
        // A Back that arrives after Begin returned a choice but before the session set Attached is
        // held in _backQueued; the Attached setter replays it at Background priority.
        if (_begun && _choice != null && !Attached && WorkingText == null && _next == null)
        {
            _backQueued = true;                              // close as soon as the session attaches the panel
            return;
        }
        if (Attached)
        {
            Attached = false;                                // tell the session
            BackRequested?.Invoke();
        }
        Close();
    }
    /// <summary>Wait for the user's next choice. Null when the panel closed another way (Escape, Back).</summary>
    public Task<string?> NextChoiceAsync()
    {
        // A closed or finishing panel answers null at once, so callers don't wait forever.
        if (_closed || _finishing) return Task.FromResult<string?>(null);
        _next = new TaskCompletionSource<string?>();
        return _next.Task;
    }
    double? _keepCentre;

    public void Working(string text)
    {
        if (!IsVisible || _finishing) return;
        WorkingText = text;
        // This is the horizontal centre as it was before the card's content changes.
        _keepCentre = Left + ActualWidth / 2;
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = new Media.SolidColorBrush(Media.Color.FromRgb(0xFF, 0x45, 0x3A)),
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, .25, TimeSpan.FromMilliseconds(650))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(12, 7, 14, 7),
            Children = { dot, new TextBlock { Text = L.T(text), FontSize = 13, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } }
        };
        System.Windows.Automation.AutomationProperties.SetName(label, text);
        _card.Child = label;
        label.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
    }

    public async Task FinishAsync()
    {
        if (_finishing || _closed) return;
        // An invisible window can't animate, so it closes at once.
        if (!IsVisible) { Close(); return; }
        _finishing = true;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var p = (System.Windows.Media.ScaleTransform)_card.RenderTransform;
        _card.RenderTransformOrigin = new Point(.5, .5);
        p.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1, .9, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
        p.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1, .9, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170)));
        // The wait is slightly longer than the 170 ms animations so they finish before the window
        // closes.
        await Task.Delay(180);
        Close();
    }
}
