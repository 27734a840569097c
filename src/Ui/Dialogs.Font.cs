using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Clip;

public static partial class Dialogs
{
    /// <summary>A font (family, size, bold, italic) for Solvivan Text; null when cancelled.</summary>
    public static FontChoice? Font(Window? owner, FontChoice current)
    {
        if (Ui.Prompt.FontHook != null) return Ui.Prompt.FontHook();
        var family = new ComboBox { ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).Order().ToList(), IsEditable = true, Text = current.Family };
        var size = new ComboBox { ItemsSource = new[] { 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48 }, IsEditable = true, Text = current.Size.ToString(),
            Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var bold = Check("Bold"); bold.IsChecked = current.Bold;
        var italic = Check("Italic"); italic.IsChecked = current.Italic;
        if (!Form(owner, "Font", 380, Text("Font"), family, Text("Size"), size, bold, italic)) return null;
        return new FontChoice(family.Text.Trim() is { Length: > 0 } name ? name : current.Family,
            double.TryParse(size.Text, out var s) && s >= 4 ? s : current.Size, bold.IsChecked == true, italic.IsChecked == true);
    }
}
