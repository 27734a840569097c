using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;

namespace Clip.Editor;

/// <summary>A capture pinned to the screen: a small borderless window that floats over everything.
/// Drag to move, the mouse wheel zooms, Esc or a double-click closes it.</summary>
public sealed class PinWindow : Window
{
    private readonly BitmapSource _image;

    /// <summary>The display scale: 1 is one picture pixel per screen unit.</summary>
    public double Scale { get; private set; } = 1;

    public PinWindow(BitmapSource image)
    {
        _image = image;
        Theme.Dress(this);
        Title = "Pinned capture";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        BorderThickness = new Thickness(1);
        BorderBrush = Brushes.Gray;
        Content = new Image { Source = image, Stretch = Stretch.Fill };

        var copy = new MenuItem { Header = L.T("Copy") };
        copy.Click += (_, _) => SafeClipboard.SetImage(_image);
        var close = new MenuItem { Header = L.T("Close") };
        close.Click += (_, _) => Close();
        ContextMenu = new ContextMenu { Items = { copy, close } };

        // Starts at 1, or smaller so the whole picture fits the work area, near its top-left.
        var wa = Theme.WorkArea();
        Scale = Math.Min(1, Math.Min((wa.Width - 40) / image.Width, (wa.Height - 40) / image.Height));
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + 20;
        Top = wa.Top + 20;
        Fit();
    }

    /// <summary>Multiplies the scale and resizes the window to match.</summary>
    public void Zoom(double factor)
    {
        Scale *= factor;
        Fit();
    }

    private void Fit()
    {
        Width = _image.Width * Scale + 2;
        Height = _image.Height * Scale + 2;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) => Zoom(e.Delta > 0 ? 1.25 : 0.8);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
