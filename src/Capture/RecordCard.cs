using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Capture;

/// <summary>The All-in-One bar's video face: in the picture card's place and size, it shows the
/// area that will be recorded, and its Record button starts the recording at once.</summary>
public sealed class RecordCard : Window
{
    private readonly Image _thumb;
    private readonly TextBlock _size;

    public Button RecordButton { get; }

    /// <summary>The area that will be recorded, in screen pixels.</summary>
    public Int32Rect Area { get; private set; }

    public RecordCard(CaptureService svc, AllInOneChooser under, Int32Rect area, CaptureSetup setup, string title, string app)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Solvivan record";

        // The same sheet as the picture card: the picture pane as tall as the overlay's preview,
        // and a caption row of tiles.
        _thumb = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var pic = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _thumb, BorderThickness = new Thickness(1),
            Width = Math.Max(200, under.CardWidth - 18), Height = under.PictureHeight };
        pic.SetResourceReference(Border.BorderBrushProperty, "Line");
        pic.SetResourceReference(Border.BackgroundProperty, "Canvas");
        _thumb.MaxWidth = pic.Width; _thumb.MaxHeight = pic.Height;

        RecordButton = BarKit.Tile("record", "Record", "Start recording this area");
        RecordButton.Focusable = false;
        RecordButton.Foreground = new SolidColorBrush(Color.FromRgb(229, 72, 77));
        BarKit.TileLabel(RecordButton).FontWeight = FontWeights.SemiBold;
        RecordButton.Click += (_, _) =>
        {
            Hide();
            CaptureService.PanelToggles(setup);
            _ = svc.RecordChoiceAsync(under.IsGif, Area, new CaptureSource(app, title, Area), setup, true);
        };
        var close = BarKit.Icon("close", "Close", "Close: nothing is recorded", 28);
        close.Focusable = false;
        close.Click += (_, _) => Close();

        var name = new TextBlock { Text = L.T(under.IsGif ? "GIF of this area" : "Video of this area"), FontSize = 12, FontWeight = FontWeights.SemiBold };
        _size = BarKit.Muted("", 11);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { RecordButton, BarKit.Divider(22), close } };
        DockPanel.SetDock(buttons, Dock.Right);
        var caption = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { buttons, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0), Children = { name, _size } } } };
        var card = BarKit.Card(new StackPanel { Children = { pic, caption } }, 12, new Thickness(8));
        card.Margin = new Thickness(18);
        card.Width = under.CardWidth;
        Content = card;

        SetArea(area);
        // Right-click puts the card and the bar away, as on the picture card.
        MouseRightButtonUp += (_, e) => { e.Handled = true; under.Clear(); };
        SourceInitialized += (_, _) => Exclusion.Apply(new WindowInteropHelper(this).Handle);
        Loaded += (_, _) => QuickPreview.DropUnder(this, under.Bounds, Theme.WorkArea());
    }

    /// <summary>Another area (the bar's Screen or Area): the card changes in place.</summary>
    public void SetArea(Int32Rect area)
    {
        Area = area;
        _thumb.Source = ScreenCapture.CaptureRect(area);
        _size.Text = $"{area.Width} × {area.Height}";
    }
}
