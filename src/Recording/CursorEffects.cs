/*
 * Draws a click‑through overlay over the capture region and logs clicks made inside it. A 15 ms
 * timer polls the cursor position and the mouse buttons. Screen pixels are mapped into the
 * window's own units, and the halo is moved to the cursor. A button counts as a click only on the
 * poll where it goes from up to down. Click logs a timestamp from the caller's clock and
 * region‑relative pixels, unless Paused says otherwise. A ripple is drawn only when Clicks is on.
 * The timer starts on Loaded and stops on Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Clip.Recording;

/// <summary>A timestamped click, for the timeline's click lane.</summary>
public sealed record ClickEvent(TimeSpan At, double X, double Y, bool Right);

/// <summary>Transparent, click‑through overlay over the capture region. It draws a cursor halo and live
/// click ripples while it's open. Click logging is on even when the visuals are off: the location and
/// time of every click inside the region is recorded.</summary>
public sealed class CursorEffects : Window
{
    /// <summary>
    /// Capture region in physical screen pixels; the window itself is placed from the DIP rectangle
    /// passed alongside it.
    /// </summary>
    readonly System.Windows.Int32Rect _region;
    readonly Canvas _canvas = new();
    readonly System.Windows.Shapes.Ellipse _halo = new()
    {
        Width = 46, Height = 46, IsHitTestVisible = false,
        Fill = new RadialGradientBrush(Color.FromArgb(120, 255, 214, 10), Color.FromArgb(0, 255, 214, 10)),
        Stroke = new SolidColorBrush(Color.FromArgb(150, 255, 200, 0)), StrokeThickness = 1.5,
    };
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(15) };
    readonly Func<TimeSpan> _clock;
    /// <summary>
    /// Button states from the previous poll, used to detect the press transition.
    /// </summary>
    bool _wasLeft, _wasRight;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct Pt { public int X, Y; }
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool GetCursorPos(out Pt p);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(System.IntPtr h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(System.IntPtr h, int i, int v);

    public bool Highlight { get; set; }
    public bool Clicks { get; set; }
    /// <summary>True while the recording is paused: clicks then are not part of the video.</summary>
    public Func<bool>? Paused { get; init; }
    internal int Ripples { get; private set; }
    public List<ClickEvent> ClickLog { get; } = new();

    public CursorEffects(System.Windows.Int32Rect region, System.Windows.Rect regionDip, Func<TimeSpan> clock)
    {
        _region = region;
        _clock = clock;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;                              // pure passthrough — it never intercepts
        Left = regionDip.X; Top = regionDip.Y; Width = regionDip.Width; Height = regionDip.Height;
        _canvas.Children.Add(_halo);
        Content = _canvas;

        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x00080000, WS_EX_NOACTIVATE = 0x08000000;
            // Keeps the existing style bits and adds click‑through, no Alt+Tab entry and no
            // activation, so the overlay never takes input or focus.
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
        _timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Scales physical pixels to window units; with region X=200, Width=1920 and ActualWidth=1280,
    /// screen x=1160 maps to 960·1280/1920 = 640. Max(1, …) keeps a zero‑size region from dividing
    /// by zero.
    /// </summary>
    Point ToLocal(int x, int y) => new((x - _region.X) * ActualWidth / Math.Max(1, _region.Width),
                                        (y - _region.Y) * ActualHeight / Math.Max(1, _region.Height));

    void Tick()
    {
        GetCursorPos(out var p);
        var c = ToLocal(p.X, p.Y);
        // Half‑open test: the right and bottom edges count as outside.
        var inside = c.X >= 0 && c.Y >= 0 && c.X < ActualWidth && c.Y < ActualHeight;
        _halo.Visibility = Highlight && inside ? Visibility.Visible : Visibility.Hidden;
        Canvas.SetLeft(_halo, c.X - _halo.Width / 2);
        // The halo is moved even while hidden, so it appears in the right place as soon as
        // Highlight turns on or the cursor re‑enters.
        Canvas.SetTop(_halo, c.Y - _halo.Height / 2);

        // The high bit 0x8000 means the button is down now; 0x01 and 0x02 are the left and right
        // mouse buttons.
        bool left = (GetAsyncKeyState(0x01) & 0x8000) != 0, right = (GetAsyncKeyState(0x02) & 0x8000) != 0;
        if (left && !_wasLeft && inside) Click(p.X, p.Y, false);
        if (right && !_wasRight && inside) Click(p.X, p.Y, true);
        // State is updated even outside the region, so a button pressed outside and dragged in is
        // not logged as a click.
        _wasLeft = left; _wasRight = right;
    }

    internal void Click(int x, int y, bool right)
    {
        if (Paused?.Invoke() == true) return;
        // Logged before the Clicks check, so clicks are recorded even with ripples off;
        // coordinates are physical pixels relative to the region's top‑left.
        ClickLog.Add(new ClickEvent(_clock(), x - _region.X, y - _region.Y, right));
        if (!Clicks) return;
        var local = ToLocal(x, y);
        var color = right ? Color.FromRgb(62, 99, 221) : Color.FromRgb(229, 72, 77);
        var ring = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Stroke = new SolidColorBrush(color), StrokeThickness = 4,
                       IsHitTestVisible = false, Fill = new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B)) };
        _canvas.Children.Add(ring);
        // Counts every ripple ever started; it is not decremented when a ring is removed.
        Ripples++;

        var grow = new DoubleAnimation(10, 70, TimeSpan.FromMilliseconds(550)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // Width and height grow from 10 to 70 over 550 ms, so the position must be reset on each
        // update to stay centred on the click.
        grow.CurrentTimeInvalidated += (_, _) =>                 // keep it centred while it grows
        {
            Canvas.SetLeft(ring, local.X - ring.Width / 2);
            Canvas.SetTop(ring, local.Y - ring.Height / 2);
        };
        // The fade starts 150 ms in and lasts 600 ms, so the ring is gone about 750 ms after the
        // click.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(150) };
        fade.Completed += (_, _) => _canvas.Children.Remove(ring);
        // The start position is offset by half of the ring's initial 10‑unit size.
        Canvas.SetLeft(ring, local.X - 5); Canvas.SetTop(ring, local.Y - 5);
        ring.BeginAnimation(FrameworkElement.WidthProperty, grow);
        ring.BeginAnimation(FrameworkElement.HeightProperty, grow);
        ring.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
