using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using Clip.Ui;
using Clip.Capture;

namespace Clip;

/// <summary>
/// Small always-on-top notice in the bottom-right corner of the work area
/// that never takes focus.
/// </summary>
public sealed class Toast : Window
{
    /// <summary>
    /// Width is capped at 420 so a long message wraps onto more lines instead of stretching the
    /// corner notice across the screen.
    /// </summary>
    private readonly TextBlock _text = new()
    {
        FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 420
    };

    /// <summary>
    /// Every assigned text passes through Ui.L.T before display, so callers pass the raw string and
    /// the getter returns the processed one.
    /// </summary>
    public string Text { get => _text.Text; set => _text.Text = Ui.L.T(value); }

    private Toast(string text)
    {
        Card(this);
        Text = text;
        _text.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var card = BarKit.Card(_text, 12, padding: new(14, 10, 14, 10));
        card.Margin = new(14);
        Content = card;
        Theme.Dress(this);
        // Position needs ActualWidth and ActualHeight, which are only known after layout, so it
        // runs on Loaded and again whenever the size changes.
        Loaded += (_, _) => Position();
        SizeChanged += (_, _) => Position();
    }

    public static void Show(string text, int ms = 3000)
    {
        var toast = new Toast(text); toast.Show();
        // The delay finishes off the UI thread, so Close is marshalled back through the toast's
        // Dispatcher.
        _ = Task.Delay(ms).ContinueWith(_ => toast.Dispatcher.Invoke(toast.Close));
    }

    /// <summary>
    /// A toast that stays on screen until closed, optionally invisible to
    /// captures; Esc reports back via <paramref name="onEscape"/>.
    /// </summary>
    public static Toast ShowPersistent(string text, Action? onEscape, bool excludeFromCapture = false)
    {
        var toast = new Toast(text);
        // The window handle exists only from SourceInitialized onward, so capture exclusion is
        // hooked there rather than applied straight away.
        if (excludeFromCapture) toast.SourceInitialized += (_, _) =>
            global::Clip.Capture.Exclusion.Apply(new WindowInteropHelper(toast).Handle);
        if (onEscape is not null)
        {
            // GetAsyncKeyState reads the global key state, so Esc is seen
            // even though the toast never has focus.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += (_, _) =>
            {
                // The high bit of the returned state means the key is down right now, so a held
                // Esc is caught on the next tick.
                if ((GetAsyncKeyState(0x1B) & 0x8000) != 0)
                {
                    // The timer stops before onEscape runs, so one press reports only once.
                    timer.Stop();
                    onEscape();
                }
            };
            timer.Start();
            // Without this the timer would keep polling after the toast has closed.
            toast.Closed += (_, _) => timer.Stop();
        }
        toast.Show();
        return toast;
    }

    /// <summary>Big countdown over the screen under the cursor.</summary>
    public static async Task CountdownAsync(int seconds)
    {
        var b = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
        // Screen bounds come in device pixels while WPF works in DIPs. At 150% scaling, 2880 px
        // wide becomes 1920.
        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow ?? new Window());
        await Recording.CountdownOverlay.RunAsync(
            new Rect(b.X / dpi.DpiScaleX, b.Y / dpi.DpiScaleY,
                     b.Width / dpi.DpiScaleX, b.Height / dpi.DpiScaleY),
            () => false, seconds);
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    private void Position() => InCorner(this);

    /// <summary>A card without a frame, on top (the news and tour cards are made the same way).</summary>
    internal static void Card(Window w)
    {
        w.WindowStyle = WindowStyle.None;
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        // With ShowActivated false the notice never steals focus from the window the user is
        // working in.
        w.ShowActivated = false;
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.ResizeMode = ResizeMode.NoResize;
    }

    /// <summary>The card in the work area's bottom-right corner.</summary>
    internal static void InCorner(Window w)
    {
        var wa = SystemParameters.WorkArea;
        // The 6-unit gap keeps the card just off the edges of the work area, so it stays clear of
        // the taskbar.
        w.Left = wa.Right - w.ActualWidth - 6;
        w.Top = wa.Bottom - w.ActualHeight - 6;
    }
}
