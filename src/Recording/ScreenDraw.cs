/*
 * Provides a transparent topmost surface on which a press, drag and release create annotation
 * marks: pen or highlighter strokes, rectangles, arrows and numbered step badges. Begin creates a
 * draft shape for the current Tool, Move reshapes it while the left button is held, and End keeps
 * or drops it. Kept marks go into a list that Undo pops and Clear empties. Until SetDrawing(true)
 * the window is click-through at the native level, so presses reach whatever lies beneath. With
 * Fade set, each kept mark fades out and removes itself a few seconds later.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Clip.Ui;
using Path = System.Windows.Shapes.Path;

namespace Clip.Recording;

/// <summary>
/// 라이브 드로잉 오버레이: 펜/형광펜/사각형/화살표/번호(Step)로 그린다 —
/// 되돌리기(Undo), 모두 지우기(Clear).
/// 그리기 모드가 아닐 때는 클릭이 아래 창으로 그대로 지나간다(입력 투명).
/// </summary>
public sealed class ScreenDraw : Window
{
    private readonly Canvas _canvas;
    /// <summary>
    /// Kept marks in creation order; Undo relies on the last entry being the newest.
    /// </summary>
    private readonly List<UIElement> _marks = [];
    /// <summary>
    /// _draft is the shape being dragged; _start is the press point that rectangles and arrows
    /// measure from.
    /// </summary>
    private Shape? _draft; private Point _start;
    private bool _drawing; private int _step;

    public ScreenDraw()
    {
        Title = L.T("Draw on screen");
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        // By default the window spans the whole virtual desktop, all monitors together.
        Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
        _canvas = new Canvas { Background = Brushes.Transparent };
        Content = _canvas;
        SourceInitialized += (_, _) => SetClickThrough(true);
        MouseLeftButtonDown += (_, e) =>
        {
            // Capturing keeps MouseMove and the release arriving even if the pointer leaves the
            // window mid-drag.
            CaptureMouse();
            Begin(e.GetPosition(_canvas));
        };
        MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) Move(e.GetPosition(_canvas)); };
        MouseLeftButtonUp += (_, _) => { ReleaseMouseCapture(); End(); };
    }

    /// <summary>Covers only the recorded area (DIPs): marks are placed relative to its corner.</summary>
    public ScreenDraw(Rect areaDip) : this()
    {
        Left = areaDip.X; Top = areaDip.Y; Width = areaDip.Width; Height = areaDip.Height;
        // The first colour of the draw row, so marks drawn before picking one are visible.
        Color = Color.FromRgb(0xFF, 0x3B, 0x30);
    }

    private static Geometry? ArrowGeometry(Point a, Point b)
    {
        var d = b - a;
        // Drags shorter than 6 DIPs give no geometry, which End treats as too small to keep.
        if (d.Length < 6) return null;
        d.Normalize();
        var n = new Vector(-d.Y, d.X);
        const double head = 18;
        // From (0,0) to (100,0): d=(1,0), n=(0,1), and the head base c is (82,0); the shaft is 4
        // wide and the head about 19.8 wide.
        var c = b - d * head;
        var g = new StreamGeometry();
        using (var s = g.Open())
        {
            // One closed, filled seven-point outline: shaft side, barb, tip, other barb, then back
            // along the shaft.
            s.BeginFigure(a + n * 2, true, true);
            s.LineTo(c + n * 2, true, false); s.LineTo(c + n * head * 0.55, true, false); s.LineTo(b, true, false);
            s.LineTo(c - n * head * 0.55, true, false); s.LineTo(c - n * 2, true, false); s.LineTo(a - n * 2, true, false);
        }
        g.Freeze(); return g;
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int i, int v);

    public DrawTool Tool { get; set; }
    public Color Color { get; set; }
    public bool Fade { get; set; }

    public bool Drawing => _drawing;

    /// <summary>Drawing turns capture on (otherwise mouse events pass through).</summary>
    public void SetDrawing(bool on)
    {
        _drawing = on;
        // Near-transparent (not None) so WPF still delivers hit tests.
        Background = on ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : Brushes.Transparent;
        Cursor = on ? Cursors.Pen : null;
        SetClickThrough(!on);
    }

    private void SetClickThrough(bool through)
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle and the call does nothing; the constructor's
        // SourceInitialized handler sets the first click-through state.
        if (h == IntPtr.Zero) return;
        const int gwlExStyle = -20, wsExTransparent = 0x20;
        int ex = GetWindowLong(h, gwlExStyle);
        SetWindowLong(h, gwlExStyle, through ? ex | wsExTransparent : ex & ~wsExTransparent);
    }

    public void Clear()
    {
        _canvas.Children.Clear(); _marks.Clear(); _step = 0;
    }

    public void Undo()
    {
        if (_marks.Count == 0) return;
        var last = _marks[^1];
        _marks.RemoveAt(_marks.Count - 1);
        _canvas.Children.Remove(last);
        // Undoing a step badge lowers the counter so the next badge reuses that number; Math.Max
        // keeps it at zero or above.
        if (last is Grid g && g.Tag as string == "step") _step = Math.Max(0, _step - 1);
    }

    /// <summary>
    /// The current colour at the given opacity; alpha 1 gives 255, fully opaque.
    /// </summary>
    private Brush Ink(double alpha = 1) => new SolidColorBrush(Color.FromArgb((byte)(255 * alpha), Color.R, Color.G, Color.B));

    internal void Begin(Point p)
    {
        _start = p;
        switch (Tool)
        {
            case DrawTool.Step:
                // Step badges are complete on press: no draft is set, so Move and End ignore them.
                _step++;
                var marker = new Grid { Width = 36, Height = 36, Tag = "step" };
                marker.Children.Add(new Ellipse { Fill = Ink(), Stroke = Brushes.White, StrokeThickness = 2.5 });
                marker.Children.Add(new TextBlock
                {
                    Text = _step.ToString(), Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
                // Offset by half the 36-wide grid so the badge centres on the press point.
                Canvas.SetLeft(marker, p.X - 18); Canvas.SetTop(marker, p.Y - 18);
                Add(marker); return;
            case DrawTool.Pen:
            case DrawTool.Highlight:
                // The highlighter ignores Color and uses a fixed translucent colour with a 22-wide
                // stroke.
                var line = new Polyline
                {
                    Stroke = Tool == DrawTool.Highlight
                        ? new SolidColorBrush(Color.FromArgb(110, 255, 230, 41)) : Ink(),
                    StrokeThickness = Tool == DrawTool.Highlight ? 22 : 4,
                    StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                };
                line.Points.Add(p);
                _draft = line; break;
            case DrawTool.Box:
                _draft = new Rectangle { Stroke = Ink(), StrokeThickness = 4, RadiusX = 6, RadiusY = 6 };
                Canvas.SetLeft(_draft, p.X); Canvas.SetTop(_draft, p.Y); break;
            // Arrow lands here; its Path has no Data until Move supplies a long enough drag.
            default:
                _draft = new Path { Fill = Ink(), Stroke = Ink(), StrokeThickness = 4, StrokeLineJoin = PenLineJoin.Round };
                break;
        }
        _canvas.Children.Add(_draft);
    }

    internal void Move(Point p)
    {
        switch (_draft)
        {
            case Polyline line:
                line.Points.Add(p); break;
            case Rectangle rect:
                // Min and Abs let the drag go in any direction: pressing at (50,50) and moving to
                // (10,80) gives left 10, top 50 and size 40×30.
                Canvas.SetLeft(rect, Math.Min(p.X, _start.X)); Canvas.SetTop(rect, Math.Min(p.Y, _start.Y));
                rect.Width = Math.Abs(p.X - _start.X); rect.Height = Math.Abs(p.Y - _start.Y); break;
            case Path path:
                path.Data = ArrowGeometry(_start, p); break;
        }
    }

    internal void End()
    {
        if (_draft == null) return;
        var shape = _draft; _draft = null;
        // A press without real movement leaves a single-point line, a thin rectangle or an arrow
        // without geometry, and these are discarded.
        bool tiny = shape switch
        {
            Polyline l => l.Points.Count < 2,
            Rectangle r => r.Width < 4 || r.Height < 4,
            Path a => a.Data == null,
            _ => false
        };
        _canvas.Children.Remove(shape);   // always move it into the tracked tree
        if (tiny) return;
        Add(shape);
    }

    private void Add(UIElement e)
    {
        // Step badges arrive here not yet on the canvas, and End has just removed drafts, so both
        // are appended on top.
        if (!_canvas.Children.Contains(e)) _canvas.Children.Add(e);
        _marks.Add(e);
        if (!Fade) return;
        // The mark stays fully visible for 3 s, then fades over 600 ms; Completed removes it from
        // the canvas and from the undo list.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600))
        {
            BeginTime = TimeSpan.FromSeconds(3)
        };
        fade.Completed += (_, _) => { _canvas.Children.Remove(e); _marks.Remove(e); };
        e.BeginAnimation(OpacityProperty, fade);
    }

    internal int MarkCount => _marks.Count;
}

/// <summary>What a press on the drawing surface makes; Arrow first, as the draw row lists them.</summary>
public enum DrawTool { Arrow, Box, Pen, Highlight, Step }
