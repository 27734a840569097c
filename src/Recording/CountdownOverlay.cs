/*
 * Shows a centred countdown window over a recording area and reports whether it ran to the end.
 * RunAsync creates the window, counts down from the given number of seconds, and polls the
 * caller's cancel callback between short delays. Each number pops in with a scale and fade
 * animation. The window always closes in a finally block, whether the countdown ends, is cancelled
 * or throws. The Win32 extended styles are applied once the window handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Clip.Recording;

/// <summary>A transparent, centred 3‑2‑1 countdown painted over the recording area, so the audience (not
/// just the person about to hit record) knows capture is about to start. It's an excluded‑capture window
/// — it doesn't end up in its own footage — and non‑activating/click‑through, so it never steals the
/// shortcut or blocks input. Cancelable while it counts.</summary>
internal sealed class CountdownOverlay : System.Windows.Window
{
    /// <summary>
    /// The scale transform below is attached in the constructor. The centre render origin makes the
    /// pop grow from the digit's middle rather than its corner.
    /// </summary>
    readonly TextBlock _number = new()
    {
        FontSize = 60, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"),
        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
    };
    readonly ScaleTransform _scale = new(1, 1);

    CountdownOverlay(System.Windows.Rect areaDip)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; Focusable = false;
        IsHitTestVisible = false; ResizeMode = ResizeMode.NoResize;
        Width = 160; Height = 160;
        // Centres the 160×160 window in the area, in DIPs; for X=100 and Width=800, Left = 100 +
        // 400 − 80 = 420.
        Left = areaDip.X + areaDip.Width / 2 - Width / 2; Top = areaDip.Y + areaDip.Height / 2 - Height / 2;
        _number.RenderTransform = _scale;
        var disc = new Border { Width = 120, Height = 120, CornerRadius = new CornerRadius(60), BorderThickness = new Thickness(1),
                                Effect = (System.Windows.Media.Effects.Effect)System.Windows.Application.Current.FindResource("CardShadow") };
        disc.SetResourceReference(Border.BackgroundProperty, "Panel");
        disc.SetResourceReference(Border.BorderBrushProperty, "Line");
        _number.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        disc.Child = _number;
        Content = disc;
        // The handle only exists from SourceInitialized on, so capture exclusion and extended
        // styles have to be set here rather than earlier in the constructor.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            global::Clip.Capture.Exclusion.Apply(h);
            const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x00080000, WS_EX_NOACTIVATE = 0x08000000;
            // ORs onto the current extended style so WPF's own bits stay set: transparent lets
            // clicks pass through, tool window keeps it out of Alt+Tab, no‑activate stops it
            // taking focus.
            Native.SetWindowLong(h, GWL_EXSTYLE, Native.GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        };
    }

    /// <summary>The window's bounds in physical pixels; null before it has a handle.</summary>
    internal global::Clip.Capture.Native.RECT? Rect
    {
        get
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Null when there is no handle yet or when GetWindowRect fails.
            return h != 0 && global::Clip.Capture.Native.GetWindowRect(h, out var r) ? r : null;
        }
    }

    /// <summary>Plays 3, 2, 1 (returns true if it completed, false if cancelled).</summary>
    public static async Task<bool> RunAsync(System.Windows.Rect areaDip, Func<bool> cancelled, int seconds = 3)
    {
        var w = new CountdownOverlay(areaDip);
        w.Show();
        try
        {
            for (int s = seconds; s > 0; s--)
            {
                w._number.Text = s.ToString();
                const double d = 260;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Every tick restarts the pop from 1.25× down to 1.0× over 260 ms; BeginAnimation
                // replaces the previous tick's animation.
                w._scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.25, 1.0, TimeSpan.FromMilliseconds(d)) { EasingFunction = ease });
                w._scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.25, 1.0, TimeSpan.FromMilliseconds(d)) { EasingFunction = ease });
                w._number.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
                // With the default 3 seconds that is 8 × 100 ms ≈ 800 ms per number; any other
                // count gets 10 × 100 ms ≈ 1 s. Cancel is noticed within one 100 ms step.
                for (int i = 0; i < (seconds == 3 ? 8 : 10); i++)          // ~800–1000ms per tick, checking cancel
                {
                    await Task.Delay(100);
                    if (cancelled()) return false;
                }
            }
            return true;
        }
        finally { w.Close(); }
    }

    static class Native
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int GetWindowLong(System.IntPtr h, int i);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern int SetWindowLong(System.IntPtr h, int i, int v);
    }
}
