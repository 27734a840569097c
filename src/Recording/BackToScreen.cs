/*
 * Shows a small topmost window holding one themed button that runs the supplied back callback when
 * clicked. The window sizes itself to the pill. Once loaded, it centres itself horizontally over
 * the capture area, given in DIPs, just below the area's top edge. Unlike the shade overlay it
 * keeps normal hit testing so the button can be clicked, and it gets the same display-affinity
 * value so it stays out of the recording.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Clip.Ui;

namespace Clip.Recording;

/// <summary>
/// The "Back to your screen" control pill, placed at the top centre of the
/// capture area. Excluded from the capture so the button never shows up in
/// the video.
/// </summary>
internal sealed class BackToScreen : Window
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public BackToScreen(Rect areaDip, Action back)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true;
        ShowInTaskbar = false; ShowActivated = false;
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;

        var label = new TextBlock
        {
            Text = L.T("Back to your screen"), FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

        var btn = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn"),
            Height = 30, Padding = new Thickness(14, 0, 14, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { Icons.Make("screen", 16, 1.6), new Border { Width = 8 }, label }
            }
        };
        // Theme brushes are bound as resource references, so they follow a later theme change
        // instead of being copied once.
        btn.SetResourceReference(Control.BackgroundProperty, "Panel");
        btn.SetResourceReference(Control.ForegroundProperty, "Ink");
        AutomationProperties.SetName(btn, "Back to your screen");
        // The window never closes itself; whatever back does decides its lifetime.
        btn.Click += (_, _) => back();

        var pill = new Border
        {
            CornerRadius = new CornerRadius(19), BorderThickness = new Thickness(1), Padding = new Thickness(3),
            Margin = new Thickness(14), Child = btn, Effect = (System.Windows.Media.Effects.Effect)Application.Current.FindResource("CardShadow")
        };
        pill.SetResourceReference(Border.BackgroundProperty, "Panel");
        pill.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = pill;

        SourceInitialized += (_, _) => SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 0x00000011);
        Loaded += (_, _) =>
        {
            // ActualWidth is known only after SizeToContent has measured the pill, hence Loaded:
            // area X=100 and width 800 with a 200-wide window give Left=400.
            Left = areaDip.X + areaDip.Width / 2 - ActualWidth / 2;
            Top = areaDip.Y + 12;   // top-centre of the recorded region
        };
    }
}
