/*
 * Shows a frozen screenshot across the whole virtual screen and lets the user pick a region on it
 * in one of several ways: dragging a rectangle, clicking a highlighted window or a drill-down part
 * under the cursor, placing a fixed-size frame, or collecting several dragged areas. Mouse
 * positions arrive in window DIPs and ToPx converts them to virtual-screen pixels. Hover then sets
 * _current according to the active mode, and UpdateVisuals redraws the shade, frame and size label
 * from _current. A loupe follows the cursor, showing a zoomed crop and the hex colour read from
 * the screenshot's own pixels. Successful exits set Result, with rectangles made relative to the
 * virtual-screen origin, and close the window; cancelling leaves Result null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace Clip.Capture;

/// <summary>
/// The crosshair screen — one fullscreen borderless window showing a
/// FROZEN screenshot, so the user drags over the real pixels.
///
/// Behaviours:
/// - drag -&gt; rectangle; release -&gt; instant capture
/// - hover over a window -&gt; that window highlights -&gt; click it
/// - scroll steps through the parts under the cursor
/// - Esc / right-click = cancel
/// </summary>
public sealed partial class RegionSelectWindow : Window
{
    /// <summary>
    /// The screenshot's pixel (0,0) is treated as the virtual screen's top-left, since ColorAt and
    /// UpdateLoupe subtract _vs.X and _vs.Y to index into it.
    /// </summary>
    private readonly BitmapSource _shot;
    /// <summary>
    /// Virtual-screen bounds in pixels; _current, _areas and the candidates all stay in this space
    /// until Finish or FinishMultiple shifts them to origin-relative.
    /// </summary>
    private readonly Int32Rect _vs;
    /// <summary>
    /// The first window whose bounds contain the cursor is the one highlighted, so list order
    /// decides which window wins where windows overlap.
    /// </summary>
    private readonly List<WindowInfo> _windows;

    private readonly Canvas _canvas;
    private readonly Path _shade;
    private readonly Rectangle _frame;
    private readonly Border _label;
    private readonly TextBlock _labelText;
    private readonly TextBlock _hintText;

    /// Multi-region accumulation. Virtual-screen pixels.
    private readonly SelectOptions _opt;
    /// <summary>
    /// _areas and _areaFrames grow together, one green frame per area, in pick order.
    /// </summary>
    private readonly List<Int32Rect> _areas = new();
    private readonly List<UIElement> _areaFrames = new();

    /// <summary>
    /// Press position in window DIPs; while it is non-null, Hover stops window and part
    /// highlighting.
    /// </summary>
    private Point? _start;
    /// <summary>
    /// The rectangle shown and the one Take would return, in virtual-screen pixels; a width of zero
    /// means nothing is selected and the whole screen is shaded.
    /// </summary>
    private Int32Rect _current;
    /// <summary>
    /// The window under the cursor counts as picked only while its bounds equal _current exactly.
    /// </summary>
    private WindowInfo? _hover;
    /// <summary>
    /// Fixed frame size in pixels, never larger than the virtual screen; when non-null, Hover
    /// centres a frame of this size on the cursor.
    /// </summary>
    private Size? _fixed;
    /// <summary>
    /// Drill-down rectangles under the cursor, clipped to the virtual screen, with empty and
    /// duplicate entries removed; _level indexes into this list.
    /// </summary>
    private List<Int32Rect> _candidates = new();
    private int _level;
    /// <summary>
    /// Exact-size text being typed; null means typing mode is off and OnText ignores input.
    /// </summary>
    private string? _typing;   

    /// <summary>
    /// A 15-pixel crop drawn at 132 DIPs gives 132 / 15 = 8.8 DIPs per screen pixel, which is the
    /// size of the crosshair square.
    /// </summary>
    private readonly Image _zoom = new() { Width = 132, Height = 132, Stretch = Stretch.Fill };
    private readonly TextBlock _loupeText = new()
    {
        Foreground = Ui.Theme.Brush("Ink"),
        FontSize = 11,
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        Margin = new Thickness(0, 4, 0, 0),
    };
    private readonly Border _swatch = new()
    {
        Width = 12,
        Height = 12,
        CornerRadius = new CornerRadius(3),
        BorderBrush = Brushes.White,
        BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 4, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Border _loupe;
    /// <summary>
    /// Hex value of the pixel under the cursor, refreshed by UpdateLoupe and copied by PickColor.
    /// </summary>
    private string _hex = "#000000";
    /// <summary>
    /// A BGRA copy of the whole screenshot, built on the first ColorAt call and reused afterwards.
    /// </summary>
    private byte[]? _px;

    internal string Hint => _hintText.Text;

    /// <summary>
    /// Set only on a successful pick, with rectangles relative to the virtual-screen origin;
    /// right-click leaves it null.
    /// </summary>
    public Selection? Result { get; private set; }

    /// <summary>
    /// Set by the C key and independent of Result, so a colour can be picked without selecting any
    /// region.
    /// </summary>
    public string? PickedColor { get; private set; }

    internal IReadOnlyList<Int32Rect> Areas => _areas;

    internal Int32Rect Current => _current;

    public RegionSelectWindow(BitmapSource shot, Int32Rect virtualScreen,
        List<WindowInfo> windows, string? hint = null, SelectOptions? options = null)
    {
        _shot = shot;
        _vs = virtualScreen;
        _windows = windows;
        _opt = options ?? new SelectOptions();
        // For example, asking for 4000×300 on a 2560-pixel-wide virtual screen gives 2560×300,
        // which keeps the clamp range in Hover valid.
        _fixed = _opt.FixedSize is { } asked ? new Size(Math.Min(asked.Width, _vs.Width), Math.Min(asked.Height, _vs.Height)) : null;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        Background = Brushes.Black;

        _canvas = new Canvas();
        _shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)) };
        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x3e, 0x63, 0xdd)),
            StrokeThickness = 2,
        };
        _label = new Border
        {
            Background = Ui.Theme.Brush("Panel"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3, 6, 3),
        };
        _labelText = new TextBlock
        {
            Foreground = Ui.Theme.Brush("Ink"),
            FontSize = 12,
        };
        _hintText = Ui.L.Follow(new TextBlock
        {
            Foreground = Ui.Theme.Brush("Ink"),
            FontSize = 13,
        });
        _label.Child = _labelText;

        string text;
        // A caller's hint replaces only the default free-selection text; multiple-area and
        // fixed-size modes ignore it.
        if (_opt.Multiple)
            text = "Drag each area you want · Backspace = undo last · Enter = done · Esc = cancel";
        else if (_fixed is { } size)
            text = $"Click to place the {size.Width:0} × {size.Height:0} frame · arrows nudge · Esc = cancel";
        else
            text = hint ?? "Drag to select a region  ·  Click a window  ·  Enter = full screen  ·  Esc = cancel";
        // The scroll and S hints appear only in plain single-selection mode, matching the
        // condition under which Hover builds drill-down candidates.
        _hintText.Text = text
            + (!_opt.Multiple && _fixed is null ? "  ·  scroll = bigger/smaller part  ·  S = exact size" : "")
            + "  ·  C = copy colour";

        // frozen screenshot, full window
        Content = new Grid
        {
            Children =
            {
                new Image { Source = shot, Stretch = Stretch.Fill },
                _canvas,
                new Border
                {
                    Background = Ui.Theme.Brush("Panel"),
                    BorderBrush = Ui.Theme.Brush("Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 8, 14, 8),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 24, 0, 0),
                    Child = _hintText,
                    IsHitTestVisible = false,
                },
            },
        };

        // Adding order sets drawing order: the shade sits underneath, the frame and label go above
        // it, and the loupe is drawn above those; frames added later by AddArea end up on top of
        // everything.
        _canvas.Children.Add(_shade);
        _canvas.Children.Add(_frame);
        _canvas.Children.Add(_label);

        // Loupe/colour picker: a 15x15 zoom around the cursor at crisp
        // scale + the colour under it in hex — C copies.
        RenderOptions.SetBitmapScalingMode(_zoom, BitmapScalingMode.NearestNeighbor);
        // The 8.8-DIP square is exactly one zoomed pixel and, being centred, outlines the middle
        // pixel of the 15×15 crop, which is the pixel whose colour is shown.
        var crosshair = new Grid { Width = 132, Height = 132, IsHitTestVisible = false };
        crosshair.Children.Add(new Rectangle { Width = 8.8, Height = 8.8, Stroke = Brushes.White, StrokeThickness = 1.5 });
        _loupe = new Border
        {
            Background = Ui.Theme.Brush("Panel"),
            BorderBrush = Ui.Theme.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            IsHitTestVisible = false,
            Visibility = Visibility.Hidden,
            Child = new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        CornerRadius = new CornerRadius(6),
                        ClipToBounds = true,
                        Child = new Grid { Children = { _zoom, crosshair } },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { _swatch, _loupeText },
                    },
                },
            },
        };
        _canvas.Children.Add(_loupe);

        // Once the native handle exists, the window is set to the virtual-screen bounds in
        // physical pixels, so it also covers monitors placed at negative coordinates.
        SourceInitialized += (_, _) => SetWindowPos(
            new System.Windows.Interop.WindowInteropHelper(this).Handle, new IntPtr(-1),
            _vs.X, _vs.Y, _vs.Width, _vs.Height, 0x0040);


        Loaded += (_, _) =>
        {
            // StartDrag continues a press that was already held when the overlay opened; otherwise
            // the window only takes activation and focus.
            if (_opt.StartDrag is { } at) TakeOverHeldMouse(at);
            else { Activate(); Focus(); }   // key events must reach OnKey
            // Runs after load because ActualWidth and ActualHeight are still zero before layout,
            // and the shade geometry depends on them.
            UpdateVisuals();
        };

        // Left-button clicks only: right-click is the cancel shortcut (see
        // OnMouseRightButtonDown).
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        MouseWheel += OnWheel;
        KeyDown += OnKey;
        TextInput += OnText;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);

    /// True when this overlay took over a mouse button that was still held
    /// when it opened.
    internal bool HeldStart => _held;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SetCapture(IntPtr h);

    /// Take over a mouse button still held from elsewhere: become the
    /// foreground window (sharing the foreground thread's input while doing
    /// so) and capture the mouse, so the drag continues in this overlay.
    private void TakeOverHeldMouse(System.Drawing.Point at)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        IntPtr fg; uint th, me;
        fg = GetForegroundWindow();
        th = GetWindowThreadProcessId(fg, System.IntPtr.Zero);
        me = GetCurrentThreadId();
        // Input is attached only when the foreground window belongs to another thread; a thread id
        // of 0 means no owning thread was found.
        bool attached = th != 0 && th != me && AttachThreadInput(th, me, true);
        // Detaching happens in finally, so the two threads are not left sharing input even if one
        // of the calls throws.
        try { SetForegroundWindow(handle); Activate(); Focus(); SetCapture(handle); }
        finally { if (attached) AttachThreadInput(th, me, false); }
        // Capturing in WPF as well makes the later move and button-up events route to this window.
        CaptureMouse();
        _held = true;
        // The point is in virtual-screen pixels; converting it to DIPs makes it comparable with
        // e.GetPosition in OnMove.
        _start = ToDipPoint(at.X, at.Y);
        _mouse = _start.Value;
        UpdateLoupe(new Point(at.X, at.Y));
    }

    private bool _held;
    private Point _mouse;

    /// Map virtual-screen pixels back onto window DIP coordinates.
    internal Point ToDipPoint(int x, int y) => new(
        (x - _vs.X) * ActualWidth / _vs.Width,
        (y - _vs.Y) * ActualHeight / _vs.Height);

    /// <summary>
    /// The inverse of ToDipPoint; it returns fractional pixels, which callers truncate with an int
    /// cast.
    /// </summary>
    private Point ToPx(Point p) => new(
        _vs.X + p.X / ActualWidth * _vs.Width,
        _vs.Y + p.Y / ActualHeight * _vs.Height);

    /// <summary>
    /// Uses the same scale as ToDipPoint, applied to a rectangle's position and size.
    /// </summary>
    private Rect ToDip(Int32Rect r) => new(
        (r.X - _vs.X) * ActualWidth / _vs.Width,
        (r.Y - _vs.Y) * ActualHeight / _vs.Height,
        r.Width * ActualWidth / _vs.Width,
        r.Height * ActualHeight / _vs.Height);

    /// <summary>
    /// Only records the press; the movement threshold in OnMove decides whether it becomes a drag
    /// or stays a click.
    /// </summary>
    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(this);
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        _mouse = p;
        UpdateLoupe(ToPx(p));
        // A press becomes a drag only after moving more than 4 DIPs, so a slightly shaky click
        // still picks the hovered window or part.
        Hover(p, dragging: _start is { } s && (p - s).Length > 4);
    }

    /// <summary>
    /// Modes are checked in priority order: fixed frame, then dragging, then hover highlighting,
    /// which only runs with no press and outside multiple mode; in any other case _current is left
    /// unchanged.
    /// </summary>
    internal void Hover(Point p, bool dragging = false)
    {
        _mouse = p;
        var px = ToPx(p);   // pixels
        if (_fixed is { } fx)
        {
            // Fixed size: a frame following the cursor — a click places it.
            int w = (int)fx.Width, h = (int)fx.Height;
            // Example: w = 800 on a virtual screen at 0 that is 1920 wide. A cursor at 100 gives
            // -300, clamped to 0; a cursor at 1800 gives 1400, clamped to 1120, so the frame stays
            // on screen.
            int x = Math.Clamp((int)px.X - w / 2, _vs.X, _vs.X + _vs.Width - w);
            int y = Math.Clamp((int)px.Y - h / 2, _vs.Y, _vs.Y + _vs.Height - h);
            _current = new Int32Rect(x, y, w, h);
            _hover = null;
        }
        else if (dragging && _start is { } s)
        {
            var a = ToPx(s);
            // Taking Min and Abs normalises the rectangle, so dragging up or to the left still
            // gives a positive size.
            _current = new Int32Rect((int)Math.Min(a.X, px.X), (int)Math.Min(a.Y, px.Y),
                (int)Math.Abs(a.X - px.X), (int)Math.Abs(a.Y - px.Y));
            _hover = null;
        }
        else if (_start is null && !_opt.Multiple)
        {
            _hover = _windows.FirstOrDefault(w =>
                px.X >= w.Bounds.X && px.Y >= w.Bounds.Y &&
                px.X < w.Bounds.X + w.Bounds.Width && px.Y < w.Bounds.Y + w.Bounds.Height);
            var prev = _candidates;
            // drill-down parts: the window, then what it contains —
            // pieces of the screen under the cursor
            _candidates = UiElements.At(_opt.Elements, _windows, px)
                .Select(r => Intersect(r, _vs))
                .Where(r => r.Width > 0)
                .Distinct().ToList();
            // The starting level resets only when the candidate set changes, so a scrolled choice
            // survives small moves within the same element. The reset picks the first part at
            // least 64×24; when none qualifies, FindIndex returns -1 and Max turns it into 0.
            if (!prev.SequenceEqual(_candidates))
            {
                _level = Math.Max(0, _candidates.FindIndex(r => r.Width >= 64 && r.Height >= 24));
            }
            // The clamp keeps _level in range when the list shrinks; with an empty list _current
            // becomes default, which hides the frame.
            _level = Math.Clamp(_level, 0, Math.Max(0, _candidates.Count - 1));
            _current = _candidates.Count > 0 ? _candidates[_level] : default;
        }
        UpdateVisuals();
    }

    // Scroll steps between the window and its content parts.
    private void OnWheel(object sender, MouseWheelEventArgs e) => Step(e.Delta > 0 ? 1 : -1);

    /// Step through the candidate parts under the cursor.
    internal void Step(int dir)
    {
        // A positive wheel delta moves to a higher index; the index stops at both ends instead of
        // wrapping.
        if (_candidates.Count == 0) return;
        _level = Math.Clamp(_level + dir, 0, _candidates.Count - 1);
        _current = _candidates[_level];
        UpdateVisuals();
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // A press taken over from elsewhere that ends without a real drag is treated as a click at
        // the release point, so Hover runs again to pick what lies there.
        bool held = _held;
        _held = false;
        _start = null;
        if (held && (_current.Width < 4 || _current.Height < 4))
            Hover(e.GetPosition(this));   // click under the cursor
        // A selection under 4 pixels in either dimension is ignored and the overlay stays open.
        if (_current.Width < 4 || _current.Height < 4) return;
        if (_opt.Multiple)
        {
            // In multiple mode the area is stored and _current is cleared, so the next drag starts
            // from nothing.
            AddArea(_current);
            _current = default;
            UpdateVisuals();
            return;
        }
        Take();
    }

    /// Paint a picked area as a persistent frame and make it joinable.
    internal void AddArea(Int32Rect r)
    {
        _areas.Add(r);
        // The frame is positioned once in DIPs and never moved afterwards.
        var d = ToDip(r);
        var frame = new Rectangle
        {
            Width = d.Width,
            Height = d.Height,
            Stroke = new SolidColorBrush(Color.FromRgb(0x30, 0xa4, 0x6c)),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(30, 0x30, 0xa4, 0x6c)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(frame, d.X);
        Canvas.SetTop(frame, d.Y);
        _canvas.Children.Add(frame);
        _areaFrames.Add(frame);
        _hintText.Text = $"{_areas.Count} area{(_areas.Count == 1 ? "" : "s")} · drag another · Backspace = undo last · Enter = done";
    }

    /// Right-click cancels.
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from routing any further before the window closes.
        e.Handled = true;
        Result = null;
        Close();
    }

    // While an exact size is being typed, digits and separators collect
    // into it.
    private void OnText(object sender, TextCompositionEventArgs e)
    {
        if (_typing is null) return;
        var t = e.Text;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            // '*', 'X' and '×' are all turned into 'x' so ApplyTypedSize can split on a single
            // character; spaces are kept here and stripped later, and other characters are
            // dropped.
            if (char.IsDigit(c) || c is ' ' or '×' or 'x' or 'X' or '*')
                _typing += c is '*' or 'X' or '×' ? 'x' : c;
        }
        ShowTyping();
    }

    private void ShowTyping()
        => _hintText.Text = $"Exact size (width x height, pixels): {_typing}▏   "
            + "Enter = use it · Esc = cancel";

    /// "1280x720" / "1280 x 720" / "1280×720" -> a fixed frame of that size.
    internal bool ApplyTypedSize(string? typed = null)
    {
        // Example: "1280 x 720" becomes "1280x720" and splits into 1280 and 720. "1280x720x1"
        // gives three parts and fails, as does any side under 8.
        var t = (typed ?? _typing ?? "").Replace(" ", "");
        _typing = null;   // hint returns next move
        var parts = t.Split('x');
        if (parts.Length == 2
            && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
            && w >= 8 && h >= 8)
        {
            // Clamped like the constructor's size; the hint still shows the typed numbers even
            // when they were reduced.
            _fixed = new Size(Math.Min(w, _vs.Width), Math.Min(h, _vs.Height));
            _hintText.Text = $"Click to place the {w} × {h} frame · arrows nudge · Esc = cancel";
            // Re-centres the new frame straight away at the last known cursor position.
            Hover(_mouse);
            return true;
        }
        _hintText.Text = "Type a size like 1280x720 (press S to try again)";
        return false;
    }

    /// Join the accumulated areas: the picked rectangle is their bounding box,
    /// the areas ride along as exact rectangles.
    internal void FinishMultiple()
    {
        if (_areas.Count == 0) return;
        // Example: areas (100,100,50,50) and (300,200,20,20) with the virtual screen at 0,0 give a
        // bounding box of (100,100,220,120).
        int l = _areas.Min(a => a.X), t = _areas.Min(a => a.Y);
        int r = _areas.Max(a => a.X + a.Width), b = _areas.Max(a => a.Y + a.Height);
        // Each area is shifted by the same origin as the bounding box, so both end up in the same
        // coordinate space.
        var parts = _areas.Select(a => new Int32Rect(a.X - _vs.X, a.Y - _vs.Y, a.Width, a.Height)).ToList();
        Result = new Selection(new Int32Rect(l - _vs.X, t - _vs.Y, r - l, b - t), null, parts);
        Close();
    }

    internal void Take()
    {
        if (_current.Width < 4 || _current.Height < 4) return;
        // The window is attached only when the pick equals its bounds exactly; scrolling to a
        // smaller part or dragging drops it.
        var win = _hover is not null && _hover.Bounds.Equals(_current) ? _hover : null;
        Finish(new Selection(_current, win, null));
    }

    private void Finish(Selection s)
    {
        // The record copy keeps the other fields and shifts only the rectangle to be relative to
        // the virtual-screen origin.
        Result = s with
        {
            Rect = new Int32Rect(s.Rect.X - _vs.X, s.Rect.Y - _vs.Y, s.Rect.Width, s.Rect.Height),
        };
        Close();
    }

    private static Int32Rect Intersect(Int32Rect a, Int32Rect b)
    {
        // Rectangles that do not overlap yield zero width or height rather than negative values;
        // Hover filters those out by width.
        int l = Math.Max(a.X, b.X), t = Math.Max(a.Y, b.Y);
        int r = Math.Min(a.X + a.Width, b.X + b.Width);
        int bm = Math.Min(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(l, t, Math.Max(0, r - l), Math.Max(0, bm - t));
    }

    /// The pixel under virtual-screen (x,y) of the FROZEN frame as #RRGGBB.
    internal string ColorAt(int x, int y)
    {
        int w = _shot.PixelWidth, h = _shot.PixelHeight;
        if (_px is null)
        {
            var bgra = new FormatConvertedBitmap(_shot, PixelFormats.Bgra32, null, 0);
            _px = new byte[w * h * 4];
            bgra.CopyPixels(_px, w * 4, 0);
        }
        // Clamping means a cursor outside the image still reads the nearest edge pixel.
        x = Math.Clamp(x - _vs.X, 0, w - 1);
        y = Math.Clamp(y - _vs.Y, 0, h - 1);
        // Each pixel takes 4 bytes, and each row is w × 4 bytes, the same stride used for
        // CopyPixels.
        int i = (y * w + x) * 4;
        // Bgra32 stores blue first, so bytes 2, 1 and 0 give red, green and blue; alpha is
        // ignored.
        return $"#{_px[i + 2]:X2}{_px[i + 1]:X2}{_px[i]:X2}";
    }

    private void UpdateLoupe(Point px)
    {
        int cx = (int)px.X, cy = (int)px.Y;
        _loupe.Visibility = Visibility.Visible;
        // Builds a 15×15 crop centred on the cursor, offset by 7, in screenshot coordinates. Near
        // the edges the intersection shrinks and the smaller crop is stretched to fill the zoom;
        // an empty crop leaves the previous image in place.
        var crop = Intersect(new Int32Rect(cx - _vs.X - 7, cy - _vs.Y - 7, 15, 15),
            new Int32Rect(0, 0, _shot.PixelWidth, _shot.PixelHeight));
        if (crop.Width > 0 && crop.Height > 0) _zoom.Source = new CroppedBitmap(_shot, crop);
        _hex = ColorAt(cx, cy);
        _swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_hex));
        _loupeText.Text = $"{_hex}  {cx - _vs.X},{cy - _vs.Y}";
        // Below-right of the cursor, flipped near the screen edges.
        double x = _mouse.X + 24, y = _mouse.Y + 24;
        if (x + 150 > ActualWidth) x = _mouse.X - 170;
        if (y + 175 > ActualHeight) y = _mouse.Y - 195;
        Canvas.SetLeft(_loupe, x);
        Canvas.SetTop(_loupe, y);
    }

    /// The loupe's C key: the colour under the cursor onto the clipboard.
    internal void PickColor()
    {
        PickedColor = _hex;
        // PickedColor is set even when the clipboard is busy; the message tells the user to press
        // C again.
        _loupeText.Text = Ui.SafeClipboard.SetText(_hex) ? $"Copied {_hex}" : "Clipboard busy: press C again";
    }

    private void UpdateVisuals()
    {
        // The shade covers the whole window, and the Exclude combine below cuts the selection out
        // of it as a clear hole.
        var full = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        if (_current.Width <= 0)
        {
            _shade.Data = full;
            _frame.Visibility = _label.Visibility = Visibility.Collapsed;
            return;
        }
        var d = ToDip(_current);
        _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full,
            new RectangleGeometry(d));
        _frame.Visibility = _label.Visibility = Visibility.Visible;
        Canvas.SetLeft(_frame, d.X);
        Canvas.SetTop(_frame, d.Y);
        _frame.Width = d.Width;
        _frame.Height = d.Height;
        // The label shows, in order of preference: the window's app and title when the whole
        // window is picked, then the part index in free hover mode with several parts, then only
        // the size.
        var who = _hover is not null && _hover.Bounds.Equals(_current)
            ? $"{_hover.App}, {Trim(_hover.Title)}"
            : _candidates.Count > 1 && _start is null && _fixed is null
                ? $"part {_level + 1}/{_candidates.Count} (scroll)"
                : "";
        _labelText.Text = (who.Length > 0 ? who + "   " : "")
            + $"{_current.Width} × {_current.Height}";
        Canvas.SetLeft(_label, d.X);
        // The label sits above the frame when there are more than 28 DIPs of room, otherwise just
        // inside its top edge.
        Canvas.SetTop(_label, d.Y > 28 ? d.Y - 26 : d.Y + 4);
    }

    /// <summary>
    /// Keeps titles of up to 60 characters; a longer one becomes its first 57 plus an ellipsis.
    /// </summary>
    private static string Trim(string s) => s.Length > 60 ? s[..57] + "…" : s;

}
