using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;

namespace Clip.Capture;

/// <summary>
/// The All-in-One bar's video face: a card in the picture card's place and size that shows what
/// will be recorded. Its Record button starts the recording; the bar's Area, Window and Screen
/// change the area in place.
/// </summary>
public sealed class RecordCard : Window
{
    private readonly BitmapSource _screen;
    private readonly Int32Rect _vs;
    private readonly Image _picture = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _size = BarKit.Muted("", 11);

    /// <param name="screen">The frozen virtual screen, to show the area from.</param>
    /// <param name="vs">Where that picture sits (screen pixels).</param>
    /// <param name="area">What will be recorded (screen pixels).</param>
    /// <param name="place">The picture card's window (DIPs): this card takes its place and size.</param>
    public RecordCard(BitmapSource screen, Int32Rect vs, Int32Rect area, Rect place)
    {
        _screen = screen;
        _vs = vs;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Title = "Solvivan video";
        (Left, Top, Width, Height) = (place.Left, place.Top, place.Width, place.Height);

        RecordButton = BarKit.Tile("record", "Record", "Record this area");
        RecordButton.Focusable = false;
        RecordButton.Foreground = new SolidColorBrush(Color.FromRgb(229, 72, 77));
        BarKit.TileLabel(RecordButton).FontWeight = FontWeights.SemiBold;
        RecordButton.Click += (_, _) => Record?.Invoke();

        var name = new TextBlock { Text = L.T("Video"), FontSize = 12, FontWeight = FontWeights.SemiBold };
        var pane = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _picture, BorderThickness = new Thickness(1) };
        pane.SetResourceReference(Border.BorderBrushProperty, "Line");
        pane.SetResourceReference(Border.BackgroundProperty, "Canvas");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { RecordButton } };
        DockPanel.SetDock(buttons, Dock.Right);
        var caption = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children = { buttons, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0), Children = { name, _size } } }
        };
        DockPanel.SetDock(caption, Dock.Bottom);
        // The same card as the picture's, with the same margin, so the two read as one place.
        var card = BarKit.Card(new DockPanel { Children = { caption, pane } }, 12, new Thickness(8));
        card.Margin = new Thickness(18);
        Content = card;
        MouseRightButtonUp += (_, e) => { e.Handled = true; Clear?.Invoke(); };
        SourceInitialized += (_, _) => Exclusion.Apply(new WindowInteropHelper(this).Handle);
        Area = area;
    }

    public Button RecordButton { get; }

    /// <summary>Record was pressed.</summary>
    public event Action? Record;

    /// <summary>A right-click on the card: put it all away.</summary>
    public event Action? Clear;

    /// <summary>What will be recorded (screen pixels); shown as the part of the frozen screen.</summary>
    public Int32Rect Area
    {
        get => _area;
        set
        {
            _area = value;
            var r = new Int32Rect(value.X - _vs.X, value.Y - _vs.Y, value.Width, value.Height);
            r = new Int32Rect(Math.Max(0, r.X), Math.Max(0, r.Y), 0, 0) with
            {
                Width = Math.Max(1, Math.Min(_screen.PixelWidth, r.X + r.Width) - Math.Max(0, r.X)),
                Height = Math.Max(1, Math.Min(_screen.PixelHeight, r.Y + r.Height) - Math.Max(0, r.Y))
            };
            _picture.Source = ScreenCapture.Crop(_screen, r);
            _size.Text = $"{value.Width} × {value.Height}";
        }
    }

    private Int32Rect _area;
}
