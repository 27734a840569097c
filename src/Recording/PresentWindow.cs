/*
 * Shows a list of slide images one at a time in a borderless 16:9 window and moves through them
 * with keys or with buttons on a small floating toolbar. The toolbar is a second, topmost window
 * that opens once this one loads, sits at its top-left corner and closes when it closes. Next and
 * Prev clamp the index and hand it to Show, which updates the image and the counter together.
 * Region gives the screen rectangle of this window for capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace Clip.Recording;

/// <summary>
/// In-recording slide navigation. The capture source is this window itself; navigation lives
/// on a SEPARATE always-on-top window that is excluded from capture — so it never burns into the
/// video, and stays visible when this window is focused.
/// </summary>
public sealed class PresentWindow : Window
{
    private readonly IReadOnlyList<BitmapSource> _slides;
    private readonly Image _image;
    private readonly Window _nav;
    private readonly TextBlock _counter;
    /// <summary>
    /// Index of the slide on screen, exposed through Index and changed only by Show.
    /// </summary>
    private int _index;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    public int Index => _index;
    public int Count => _slides.Count;

    public PresentWindow(IReadOnlyList<BitmapSource> slides)
    {
        // Centered (a little high) on the work area, sized 16:9.
        _image = new Image { Stretch = Stretch.Uniform };
        _counter = new TextBlock { Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), MinWidth = 54, TextAlignment = TextAlignment.Center };
        _slides = slides;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Topmost = false;
        Title = "Solvivan · presenting";
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 22));
        var area = Ui.Theme.WorkArea();
        // Width is the smaller of 86% of the work-area width and the 16:9 width fitting 78% of its
        // height; on a 1920x1040 area that is min(1651.2, 1442.1) = 1442.1 wide by 811.2 high.
        double w = Math.Min(area.Width * 0.86, area.Height * 0.78 * 16.0 / 9.0), h = w * 9.0 / 16.0;
        Width = w; Height = h;
        Left = area.Left + (area.Width - w) / 2;
        // Sits 40 px above true centre but never closer than 8 px to the top; in the example (1040
        // - 811.2) / 2 - 40 = 74.4.
        Top = area.Top + Math.Max(8, (area.Height - h) / 2 - 40);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = new Border { Padding = new Thickness(24), Child = _image };

        _nav = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 28, 32, 36)), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6, 8, 6),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { Nav("◀", Prev), _counter, Nav("▶", Next) } }
            }
        };
        _nav.SourceInitialized += (_, _) => SetWindowDisplayAffinity(new WindowInteropHelper(_nav).Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE
        // Runs once the toolbar has loaded, placing it 12 px inside this window's top-left corner.
        _nav.Loaded += (_, _) => { _nav.Left = Left + 12; _nav.Top = Top + 12; };
        // Activate gives this window keyboard focus, so the key handler below receives the
        // presenter's keys.
        Loaded += (_, _) => { _nav.Show(); Activate(); };
        Closed += (_, _) => _nav.Close();
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Marking the key handled keeps Space and the arrows from also acting on other
                // controls.
                case Key.Right or Key.Space or Key.Down or Key.PageDown: Next(); e.Handled = true; break;
                case Key.Left or Key.Up or Key.PageUp or Key.Back: Prev(); e.Handled = true; break;
            }
        };
        Show(0);
    }

    public void Next() => Show(Math.Min(_index + 1, _slides.Count - 1));
    public void Prev() => Show(Math.Max(_index - 1, 0));

    private void Show(int i)
    {
        _index = i;
        // With no slides the image is cleared instead of indexing into an empty list.
        _image.Source = _slides.Count > 0 ? _slides[i] : null;
        _counter.Text = $"{i + 1} / {_slides.Count}";
    }

    // The video is this window's frame bounds, trimmed to an even width and height.
    public Int32Rect Region()
    {
        var f = global::Clip.Capture.Native.FrameBounds(new WindowInteropHelper(this).Handle);
        // Odd sizes lose one pixel, so a 1443 x 811 frame becomes 1442 x 810.
        return new Int32Rect(f.Left, f.Top, f.Width - f.Width % 2, f.Height - f.Height % 2);
    }

    private static Button Nav(string text, Action a)
    {
        // With Focusable off, clicking a toolbar button does not take keyboard focus onto the
        // button.
        var b = new Button { Content = text, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(58, 63, 71)), Padding = new Thickness(12, 4, 12, 4), Focusable = false, Style = (System.Windows.Style)Application.Current.FindResource("Btn") };
        b.Click += (_, _) => a();
        return b;
    }
}
