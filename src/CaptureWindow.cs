// The capture bar: building it.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Clip.Ai;
using Clip.Ui;

namespace Clip;

/// <summary>
/// The slim floating capture bar: Screenshot or Video, the mode tiles, timer, camera, microphone,
/// options, the big Capture/Record button and the library.
/// </summary>
public sealed partial class CaptureWindow
{
    /// <summary>Where a press on a tile started; a move past the drag distance moves the bar.</summary>
    private Point? _tilePress;

    public CaptureWindow(CaptureService service)
    {
        _service = service;
        var prefs = AiSettings.Load();
        _setup = prefs.Capture.Copy();
        _lastPic = "Area";
        _lastVid = "RecordArea";

        Title = "Solvivan";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = prefs.CaptureOnTop;
        Theme.Dress(this);

        ScreenshotButton = KindButton("photo", "Screenshot", false);
        VideoButton = KindButton("video", "Video", true);
        var kinds = BarKit.KindTrack(ScreenshotButton, VideoButton);

        // Pictures and videos share one cell; the hidden row keeps its space, so the bar keeps its width.
        _pics = new StackPanel { Orientation = Orientation.Horizontal };
        _vids = new StackPanel { Orientation = Orientation.Horizontal };
        ModeButtons = new Dictionary<string, Button>();
        foreach (var m in Modes)
        {
            var button = ModeButton(m);
            var id = m.Id;
            button.Click += (_, _) => SelectMode(id);
            ModeButtons[id] = button;
            (m.Video ? _vids : _pics).Children.Add(button);
        }
        MoreButton = Tile("dots", "More", "More ways to capture");
        MoreButton.Click += (_, _) => ShowMoreModes();
        var modes = new Grid { Children = { _pics, _vids } };

        CameraTile = Tile("webcam", "Camera", "Your camera in the video");
        CameraTile.Click += CameraClick;
        TimerTile = Tile("timer", "Timer", "Wait a few seconds first");
        TimerTile.Click += TimerClick;
        MicTile = Tile("mic", "Mic", "Your voice in the video");
        MicTile.Click += MicClick;
        OptionsButton = Tile("options", "Options", "Options, presets and settings");
        OptionsButton.Click += OptionsClick;
        _ = HideCameraIfNoneAsync();

        _recDot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
        _captureText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _captureFace = new Border
        {
            CornerRadius = new CornerRadius(8),
            Height = 32,
            MinWidth = 100,
            Padding = new Thickness(16, 0, 16, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { _recDot, _captureText }
            }
        };
        _capture = new Button
        {
            Style = (Style)FindResource("Btn"),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 2, 0),
            Cursor = Cursors.Hand,
            Content = _captureFace
        };
        AutomationProperties.SetName(_capture, "Capture");
        _capture.Click += CaptureClick;

        EditorButton = Tile("editor", "Editor", "Open Solvivan Library, your captures");
        EditorButton.Click += LibraryClick;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                kinds, Divider(), modes, Divider(), CameraTile, TimerTile, MicTile, OptionsButton, Divider(),
                _capture, EditorButton
            }
        };
        var holder = BarKit.Card(row, 12, new Thickness(8, 5, 6, 5));
        // Room around the card for its shadow and for the close button on its corner.
        holder.Margin = new Thickness(14);
        CloseButton = CornerClose();
        CloseButton.Margin = new Thickness(6, 6, 0, 0);
        CloseButton.Click += CloseClick;
        Content = new Grid { Children = { holder, CloseButton } };

        MouseLeftButtonDown += BarMouseDown;
        PreviewMouseLeftButtonDown += TilePress;
        PreviewMouseMove += TileDrag;
        Closing += WindowClosing;
        PreviewKeyDown += BarKeyDown;
        IsVisibleChanged += VisibleChanged;
        Loaded += (_, _) =>
        {
            Place(AiSettings.Load().CaptureBounds);
            Refresh();
        };
        Refresh();
    }

    /// <summary>A tile of the right-hand group: icon over label.</summary>
    private Button Tile(string icon, string label, string tip)
    {
        var tile = ModeButton(new Mode(label, label, icon, tip, false, _ => { }));
        tile.Tag = null;
        return tile;
    }

    private void TilePress(object? s, MouseButtonEventArgs e)
    {
        Dragged = false;
        _tilePress = e.OriginalSource is DependencyObject d && FindParent<ButtonBase>(d) != null ? e.GetPosition(this) : null;
    }

    /// <summary>A press on a tile that moves moves the bar, and the tile is not chosen.</summary>
    private void TileDrag(object? s, MouseEventArgs e)
    {
        if (_tilePress is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
        var by = e.GetPosition(this) - from;
        if (Math.Abs(by.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(by.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _tilePress = null;
        Dragged = true;
        // The tile lets go of the mouse, so its press ends without a click.
        Mouse.Capture(null);
        try { DragMove(); } catch (InvalidOperationException) { }
        SaveBounds();
    }
}
