/*
 * Draws a full-monitor, topmost overlay that darkens everything outside a rounded cut-out over the
 * capture area and traces that cut-out with an accent outline. The caller passes the area in
 * physical pixels. Layout converts it to DIPs relative to the monitor holding the area's centre,
 * then rebuilds both the dim geometry and the outline. SetArea and SetDim change the shape or the
 * darkness later. Recording and Paused recolour the outline, and Paused does nothing unless
 * Recording(true) came first.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Path = System.Windows.Shapes.Path;

namespace Clip.Recording;

/// <summary>The shaded-region window: dims everything except the capture area, with
/// the recording's frame around it.</summary>
internal sealed class AreaShade : Window
{
    private readonly Path _dim;
    private readonly Rectangle _outline;
    private readonly Canvas _canvas;
    /// <summary>
    /// Capture rectangle in physical screen pixels, not DIPs; Layout divides it by the DPI scale.
    /// </summary>
    private Int32Rect _area;
    private double _level;
    /// <summary>
    /// Set by Recording; it gates Paused so the pause colour can only appear during a recording.
    /// </summary>
    private bool _recording;

    internal double Level => _level;

    public AreaShade(Int32Rect area, double level)
    {
        _dim = new Path { Fill = Brushes.Black };
        _outline = new Rectangle { StrokeThickness = 2, RadiusX = 4, RadiusY = 4,
            StrokeDashArray = [4, 3] };
        _canvas = new Canvas();
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false;
        ShowActivated = false; Focusable = false; IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        _canvas.Children.Add(_dim);
        _canvas.Children.Add(_outline);
        Content = _canvas;
        _outline.SetResourceReference(Shape.StrokeProperty, "Accent");
        _area = area; _level = level;
        // Display-affine + click-through + non-activating: this overlay must never
        // show in the video or eat a click meant for the screen.
        SourceInitialized += (_, _) =>
        {
            // The native handle exists only from SourceInitialized on, which is why these styles
            // are applied here and not in the constructor.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowDisplayAffinity(hwnd, 0x00000011);
            const int gwlExStyle = -20, wsExTransparent = 0x20, wsExLayered = 0x80000,
                wsExNoActivate = 0x08000000;
            // ORs the extra bits into the current extended style, so the bits WPF already set are
            // kept.
            SetWindowLong(hwnd, gwlExStyle,
                GetWindowLong(hwnd, gwlExStyle) | wsExTransparent | wsExLayered | wsExNoActivate);
        };
        // Until Loaded the area is only stored; the first layout happens here.
        Loaded += (_, _) => Layout();
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public void SetArea(Int32Rect area)
    {
        _area = area;
        Layout();
    }

    public void SetDim(double level)
    {
        _level = level;
        _dim.Opacity = level;
    }

    /// <summary>Switch recording feedback on/off (red outline + dim fade-in).</summary>
    public void Recording(bool on, double level)
    {
        _recording = on;
        _outline.StrokeDashArray = on ? null : [4, 3];
        if (on)
            _outline.Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
        else
            _outline.SetResourceReference(Shape.StrokeProperty, "Accent");
        // Fades the dim from its current opacity to the new level over 400 ms.
        _dim.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(level, TimeSpan.FromMilliseconds(400)));
        _level = level;
    }

    /// <summary>Recording → paused → recording feedback.</summary>
    public void Paused(bool paused)
    {
        if (!_recording) return;
        _outline.Stroke = paused
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00))
            : new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
    }

    private void Layout()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The overlay spans only the area's own monitor.
        var mon = Forms.Screen.FromPoint(new System.Drawing.Point(
            _area.X + _area.Width / 2, _area.Y + _area.Height / 2)).Bounds;
        // Screen bounds are physical pixels, and dividing by the scale gives WPF's DIPs: a monitor
        // at X=1920 with scale 1.5 puts Left at 1280.
        Left = mon.X / dpi.DpiScaleX; Top = mon.Y / dpi.DpiScaleY;
        Width = mon.Width / dpi.DpiScaleX; Height = mon.Height / dpi.DpiScaleY;
        // Area relative to the monitor's corner: with the monitor at X=1920, area X=2220 and scale
        // 1.5, the cut-out starts 200 DIPs in.
        var r = new Rect((_area.X - mon.X) / dpi.DpiScaleX, (_area.Y - mon.Y) / dpi.DpiScaleY,
            _area.Width / dpi.DpiScaleX, _area.Height / dpi.DpiScaleY);
        // The whole window minus a rectangle rounded by 4, the same radius as the outline, which
        // leaves a clear hole over the area.
        _dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, Width, Height)), new RectangleGeometry(r, 4, 4));
        _dim.Opacity = _level;
        // The outline sits 2 DIPs outside the cut-out on each side, so its 2-thick stroke frames
        // the area instead of covering it.
        _outline.Width = r.Width + 4; _outline.Height = r.Height + 4;
        Canvas.SetLeft(_outline, r.X - 2); Canvas.SetTop(_outline, r.Y - 2);
    }
}
