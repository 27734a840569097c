using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Clip.Recording;

// The bubble's window: a frameless, always-on-top frame around the picture. It is not excluded
// from capture, because the bubble belongs in the video.
public sealed partial class CameraBubble
{
    public CameraBubble(double size, string shape)
    {
        Title = "Camera";
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        _image = new System.Windows.Controls.Image { Stretch = Stretch.UniformToFill };
        _host = new Grid { Background = Brushes.Black, Children = { _image } };
        // A 3-pixel edge inside a 10-pixel margin: the window is the shape plus 20.
        _frame = new Border { BorderThickness = new Thickness(3), BorderBrush = Brushes.White, Margin = new Thickness(10), Child = _host };
        Content = _frame;
        SetShape(shape, size);

        var menu = new ContextMenu();
        foreach (var (id, label) in Shapes)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => { SetShape(id, Size); Remember(id); };
            menu.Items.Add(item);
        }
        ContextMenu = menu;
        // A locked camera (camera only) keeps the shape it fills the area with.
        ContextMenuOpening += (_, e) => e.Handled = Locked;

        Open.Add(this);
        Loaded += (_, _) => _ = StartAsync();
        Closed += (_, _) => { Stopped = StopAsync(); Open.Remove(this); };
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { FullSize?.Invoke(); return; }
            if (!Locked) DragMove();
        };
        // The wheel grows or shrinks the bubble around its centre, 16 DIPs a notch.
        MouseWheel += (_, e) =>
        {
            if (Locked) return;
            double beforeW = Width, beforeH = Height;
            SetShape(_shape, Math.Clamp(Size + Math.Sign(e.Delta) * 16, 100, 480));
            Left -= (Width - beforeW) / 2; Top -= (Height - beforeH) / 2;
        };
    }
}
