using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Recording;

/// <summary>Speaker notes that scroll while recording. Only the speaker sees them: the window is
/// kept out of screen captures. The text is the saved TeleprompterNotes, and edits are saved back.</summary>
public sealed class Teleprompter : Window
{
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    private readonly DispatcherTimer _roll = new() { Interval = TimeSpan.FromMilliseconds(30) };

    /// <summary>The notes; type or paste them here.</summary>
    public TextBox Notes { get; }

    /// <summary>True when the window was kept out of captures.</summary>
    public bool Excluded { get; private set; }

    public bool Rolling => _roll.IsEnabled;

    /// <summary>How far the notes have scrolled, in DIPs.</summary>
    public double Offset => Notes.VerticalOffset;

    public Teleprompter()
    {
        Title = L.T("Speaker notes");
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Width = 420; Height = 220;
        var work = SystemParameters.WorkArea;
        Left = work.Left + (work.Width - Width) / 2; Top = work.Top + 24;

        Notes = new TextBox
        {
            Text = AiSettings.Load().TeleprompterNotes ?? "",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 20,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        };
        Notes.SetResourceReference(ForegroundProperty, "Ink");
        Notes.TextChanged += (_, _) => { var s = AiSettings.Load(); s.TeleprompterNotes = Notes.Text; s.Save(); };

        var title = new TextBlock { Text = L.T("Speaker notes · only you see these"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var close = new Button { Content = "✕", Width = 26, Height = 22, Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = L.T("Close") };
        close.SetResourceReference(ForegroundProperty, "Ink");
        close.Click += (_, _) => Close();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6), Background = Brushes.Transparent };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(title);
        head.MouseLeftButtonDown += (_, _) => DragMove();

        var body = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(head);
        body.Children.Add(Notes);
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 8, 14, 12), BorderThickness = new Thickness(1), Child = body };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = card;

        SourceInitialized += (_, _) => Excluded = SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 0x11);
        // About 33 DIPs a second; the speaker can still scroll by hand.
        _roll.Tick += (_, _) => Notes.ScrollToVerticalOffset(Notes.VerticalOffset + 1);
        Closed += (_, _) => _roll.Stop();
    }

    /// <summary>Starts or stops the automatic scroll.</summary>
    public void Roll(bool on) => _roll.IsEnabled = on;
}
