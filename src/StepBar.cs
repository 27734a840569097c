using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Clip.Ui;

namespace Clip;

/// <summary>
/// The always-on-top strip while steps are being recorded for a guide —
/// counts the steps so you know it's working. Top-centre of the work area.
/// "Finish" turns the steps into a draft guide; "Cancel" or closing it cancels.
/// </summary>
public sealed class StepBar : Window
{
    private readonly TextBlock _count = new()
    {
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 12, 0)
    };

    /// <summary>
    /// Only a setter is exposed, and each assignment rewrites the whole label.
    /// </summary>
    public int Count { set => _count.Text = $"Recording steps: {value} captured"; }

    /// <summary>Completes when the user finishes — true builds the draft, false cancels.</summary>
    public TaskCompletionSource<bool> Done { get; } = new();

    public StepBar()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Count = 0;

        var finish = BarKit.Text("Finish & build guide", "Turn the steps into a guide you can edit and export", "blue");
        // TrySetResult keeps the first outcome, so a later Cancel or Close cannot undo Finish.
        finish.Click += (_, _) => Done.TrySetResult(true);
        var cancel = BarKit.Text("Cancel", null, "plain");
        cancel.Click += (_, _) => Done.TrySetResult(false);

        var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(229, 72, 77)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        _count.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(_count);
        row.Children.Add(cancel);
        row.Children.Add(finish);

        var card = BarKit.Card(row, 12, padding: new(8, 6, 6, 6));
        card.Margin = new(14);
        Content = card;
        Theme.Dress(this);

        // Only presses on a Border start a drag, so clicks on the buttons still reach them.
        MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border) DragMove(); };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;          // top-centre
            // This runs on Loaded because ActualWidth is not known until layout has happened.
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + 12;
        };
        // Closing the window without a choice counts as a cancel. After Finish or Cancel it has no
        // effect.
        Closed += (_, _) => Done.TrySetResult(false);
    }
}
