using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;

namespace Clip.Text;

/// <summary>
/// Solvivan Text: a plain-text window for text read from captures, meeting notes and text files.
/// Ctrl+S saves to its file (or asks for one).
/// </summary>
public sealed class TextWindow : Window
{
    private string? _path;
    private readonly string _name;

    internal TextBox Editor { get; }
    internal TextBlock Status { get; } = new() { Margin = new Thickness(10, 4, 10, 6), FontSize = 11 };

    public TextWindow(string text, string title, string? path = null)
    {
        _path = path;
        _name = title;
        Title = title + " - Solvivan Text";
        Width = 720;
        Height = 520;
        var s = AiSettings.Load();
        Editor = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = s.TextWrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily(s.TextFont ?? "Segoe UI"),
            FontSize = s.TextSize > 0 ? s.TextSize : 14,
            FontWeight = s.TextBold ? FontWeights.Bold : FontWeights.Normal,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10)
        };
        Status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var root = new DockPanel();
        DockPanel.SetDock(Status, Dock.Bottom);
        root.Children.Add(Status);
        root.Children.Add(Editor);
        Content = root;
        Theme.Dress(this);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; Save(); }
        };
        Loaded += (_, _) => Editor.Focus();
    }

    /// <summary>Writes the text to its file; the first save asks where.</summary>
    internal void Save()
    {
        _path ??= Prompt.SaveFile(this, "Text|*.txt|Markdown|*.md|All files|*.*", AppPaths.SafeFileName(_name, "Text") + ".txt");
        if (_path == null) return;
        File.WriteAllText(_path, Editor.Text);
        Status.Text = L.T("Saved ") + _path;
    }
}
