using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clip.Ui;

namespace Clip.Recording;

/// <summary>The always-on-top strip while a meeting is recorded: the time, Cancel, and Stop, which
/// keeps the recording and makes the notes. Top-centre of the work area.</summary>
public sealed class MeetingBar : Window
{
    private readonly TextBlock _time = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 12, 0) };
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>Completes when the meeting ends: true keeps it, false throws it away.</summary>
    public TaskCompletionSource<bool> Done { get; } = new();

    public Button StopButton { get; }

    public MeetingBar()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;

        StopButton = BarKit.Text("Stop & make notes", "Stop recording, then write the transcript and the notes", "blue");
        StopButton.Click += (_, _) => Done.TrySetResult(true);
        var cancel = BarKit.Text("Cancel", "Stop and keep nothing", "plain");
        cancel.Click += (_, _) => Done.TrySetResult(false);

        var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(229, 72, 77)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        _time.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var started = DateTime.UtcNow;
        void Show() { var t = DateTime.UtcNow - started; _time.Text = L.T("Recording the meeting") + $"  {(int)t.TotalMinutes}:{t.Seconds:00}"; }
        Show();
        _tick.Tick += (_, _) => Show();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(_time);
        row.Children.Add(cancel);
        row.Children.Add(StopButton);
        var card = BarKit.Card(row, 12, padding: new(8, 6, 6, 6));
        card.Margin = new(14);
        Content = card;
        Theme.Dress(this);

        MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border) DragMove(); };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + 12;
            _tick.Start();   // only a bar that shows counts the time
        };
        // Closing it without a choice keeps what was recorded, like Stop.
        Closed += (_, _) => { _tick.Stop(); Done.TrySetResult(true); };
    }
}
