using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Clip.Ui;
using Path = System.Windows.Shapes.Path;

namespace Clip.Capture;

/// <summary>
/// The ring that fills at the pointer while the mouse button is held down for a capture.
/// Click-through, never takes the focus, and never shows in a capture.
/// </summary>
public sealed class HoldRing : Window
{
    private const double Diameter = 44;
    private readonly Path _arc = new() { StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    private readonly Stopwatch _clock = new();
    private TimeSpan _duration;

    public HoldRing()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = Height = Diameter;
        IsHitTestVisible = false;
        _arc.Stroke = new SolidColorBrush(Color.FromRgb(229, 72, 77));
        var track = new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), StrokeThickness = 4, Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)) };
        var logo = new Grid { Children = { new Image { Source = AppIcons.Window, Width = 20, Height = 20 } } };
        Content = new Grid { Children = { new Grid { Children = { track, _arc } }, logo } };
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            Exclusion.Apply(h);
            // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: clicks pass through it.
            SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x20 | 0x80 | 0x08000000);
        };
        CompositionTarget.Rendering += Draw;
        Closed += (_, _) => CompositionTarget.Rendering -= Draw;
    }

    /// <summary>0 when the hold starts, 1 once it is complete; it never goes back.</summary>
    public double Level =>
        // Full a moment before the hold completes, so the whole ring is seen before the overlay opens.
        _duration <= TimeSpan.Zero ? 0 : Math.Min(1, _clock.Elapsed / (_duration - TimeSpan.FromMilliseconds(Math.Min(60, _duration.TotalMilliseconds / 2))));

    /// <summary>Shows the ring centred on a screen point (pixels) and fills it over <paramref name="duration"/>.</summary>
    public void ShowAt(int x, int y, TimeSpan duration)
    {
        _duration = duration;
        _clock.Restart();
        Show();
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = x / dpi.DpiScaleX - Diameter / 2;
        Top = y / dpi.DpiScaleY - Diameter / 2;
    }

    private void Draw(object? sender, EventArgs e)
    {
        var level = Level;
        const double r = Diameter / 2 - 2, c = Diameter / 2;
        var angle = Math.Min(level, 0.9999) * 2 * Math.PI;
        var end = new Point(c + r * Math.Sin(angle), c - r * Math.Cos(angle));
        _arc.Data = new PathGeometry([new PathFigure(new Point(c, c - r),
            [new ArcSegment(end, new Size(r, r), 0, angle > Math.PI, SweepDirection.Clockwise, true)], false)]);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
}
