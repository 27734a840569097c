using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ui;

namespace Clip;

/// <summary>Building the All-in-One panel.</summary>
public sealed partial class AllInOneChooser
{
    /// <param name="area">The selection, screen pixels.</param>
    /// <param name="lastSeconds">Seconds kept by screen memory; more than 0 offers Rewind.</param>
    /// <param name="pointer">Where the button was let go (screen pixels); the panel sits beside it.</param>
    /// <param name="bug">Offers a bug report.</param>
    /// <param name="asking">The setup face (Ask): Capture/Record buttons and recording toggles,
    /// instead of the video-area choices of a running session.</param>
    AllInOneChooser(Int32Rect area, int lastSeconds, System.Drawing.Point? pointer, bool bug, bool asking)
    {
        _area = area;
        _asking = asking;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Title = "All-in-One";
        Theme.Dress(this);

        ScreenshotKind = BarKit.Kind("photo", "Screenshot", "A picture of the area");
        ScreenshotKind.Click += (_, _) => SetKind(false);
        VideoKind = BarKit.Kind("video", "Video", "A video of the area");
        VideoKind.Click += (_, _) => SetKind(true);

        Button way(string key, string icon, string label, string tip, Action click)
        {
            var b = BarKit.Tile(icon, label, tip);
            b.Click += (_, _) => click();
            _buttons[key] = b;
            return b;
        }

        _picWays = new StackPanel { Orientation = Orientation.Horizontal };
        _picWays.Children.Add(way("Timer", "timer", "Timer", "Take the picture in a few seconds", ShowTimerMenu));
        _vidWays = new StackPanel { Orientation = Orientation.Horizontal };
        if (asking)
        {
            _vidWays.Children.Add(way("Camera", "webcam", "Camera", "Your camera in the video",
                () => Pref(s => s.Capture.Camera = !s.Capture.Camera)));
            _vidWays.Children.Add(way("Mic", "mic", "Mic", "Your voice in the video",
                () => Pref(s => s.Capture.Microphone = !s.Capture.Microphone)));
            _vidWays.Children.Add(way("Notes", "notes", "Notes", "Your notes beside the recording",
                () => Pref(s => s.RecordNotes = !s.RecordNotes)));
        }
        else
            foreach (var (key, icon, tip) in new[] { ("Area", "area", "Record this area"), ("Window", "window", "Record the window"), ("Screen", "screen", "Record the whole screen") })
                _vidWays.Children.Add(way(key, icon, key, tip, () => Choose(key)));
        var ways = new Grid { Children = { _picWays, _vidWays } };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { BarKit.KindTrack(ScreenshotKind, VideoKind), BarKit.Divider(), ways } };
        if (lastSeconds > 0)
        {
            var last = way("Last", "history", "Rewind", $"Save the last {lastSeconds} seconds as a video", () => Choose("Last"));
            AutomationProperties.SetName(last, "Rewind");
            row.Children.Add(last);
        }
        if (bug) row.Children.Add(way("Bug", "bug", "Bug", "Report a bug with this picture", () => Choose("Bug")));

        OptionsButton = BarKit.Icon("options", "Options");
        OptionsButton.Click += (_, _) => ShowOptions();
        CaptureButton = BarKit.Main("Capture", false, "Take the picture (Enter)");
        CaptureButton.Click += (_, _) => Choose("Image");
        RecordButton = BarKit.Main("Record", true, "Record the area");
        RecordButton.Click += (_, _) => Record();
        row.Children.Add(BarKit.Divider());
        row.Children.Add(OptionsButton);
        if (asking) row.Children.Add(new Grid { Children = { CaptureButton, RecordButton } });

        _card = BarKit.Card(row, 12, new Thickness(8, 5, 8, 5));
        _card.RenderTransform = new ScaleTransform(1, 1);
        _card.Margin = new Thickness(14);
        var close = BarKit.CornerClose("Back (Esc)");
        close.Click += (_, _) => Back();
        Content = new Grid { Children = { _card, close } };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Back(); }
            else if (e.Key == Key.Enter && _asking) { e.Handled = true; if (_video) Record(); else Choose("Image"); }
        };
        MouseRightButtonUp += (_, e) => { e.Handled = true; Clear(); };
        // An asking panel that loses the focus closes with no answer.
        Deactivated += (_, _) => { if (_asking && !_finishing && !_closed && OptionsMenu?.IsOpen != true && TimerMenu?.IsOpen != true) Close(); };
        Closed += (_, _) =>
        {
            _closed = true;
            _next?.TrySetResult(null);
            _next = null;
        };
        Loaded += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var selection = new Rect(_area.X / dpi.DpiScaleX, _area.Y / dpi.DpiScaleY,
                _area.Width / dpi.DpiScaleX, _area.Height / dpi.DpiScaleY);
            var at = pointer is { } p
                ? new Point(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY)
                : new Point(selection.Left + selection.Width / 2, selection.Bottom);
            var place = Place(selection, new Size(ActualWidth, ActualHeight), at, Theme.WorkArea());
            Left = place.X;
            Top = place.Y;
            LastBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        };
        Refresh();
    }
}
