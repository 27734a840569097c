using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Clip.Ui;

/// <summary>Puts a window away with a small flight toward the notification area.</summary>
public static class ToTray
{
    public static Task Fly(Window w, Action done, int ms = 260)
    {
        var tcs = new TaskCompletionSource();
        // The notification area sits at the bottom right of the window's work area.
        var area = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(w).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(w);
        var to = new Point(area.Right / dpi.DpiScaleX - 40, area.Bottom / dpi.DpiScaleY - 20);
        var time = new Duration(TimeSpan.FromMilliseconds(ms));
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(0, time) { EasingFunction = ease };
        fade.Completed += (_, _) =>
        {
            w.BeginAnimation(Window.LeftProperty, null);
            w.BeginAnimation(Window.TopProperty, null);
            w.BeginAnimation(UIElement.OpacityProperty, null);
            if (w.Content is UIElement c) c.RenderTransform = Transform.Identity;
            done();
            tcs.TrySetResult();
        };
        if (w.Content is UIElement content)
        {
            var shrink = new ScaleTransform(1, 1);
            content.RenderTransform = shrink;
            shrink.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.2, time) { EasingFunction = ease });
            shrink.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.2, time) { EasingFunction = ease });
        }
        w.BeginAnimation(Window.LeftProperty, new DoubleAnimation(to.X - w.ActualWidth * 0.2, time) { EasingFunction = ease });
        w.BeginAnimation(Window.TopProperty, new DoubleAnimation(to.Y - w.ActualHeight * 0.2, time) { EasingFunction = ease });
        w.BeginAnimation(UIElement.OpacityProperty, fade);
        return tcs.Task;
    }
}
