using System.Windows;
using System.Windows.Controls;

namespace Clip.Ui;

/// <summary>Menu rows with an icon: "Label\tShortcut", the icon picked from the words of the label.</summary>
public static class MenuIcons
{
    static readonly (string Word, string Icon)[] Words =
    {
        ("Copy", "copy"), ("Export", "download"), ("Pin", "pin"), ("link", "link"), ("Save to", "cloud"),
        ("Slack", "share"), ("Share", "share"), ("Delete", "trash"), ("Open", "folder"),
    };

    public static string? For(string label) =>
        Words.FirstOrDefault(w => label.Contains(w.Word, StringComparison.OrdinalIgnoreCase)).Icon;

    public static MenuItem Item(string label, string? icon, Action<object?> click)
    {
        var tab = label.IndexOf('\t');
        var item = new MenuItem
        {
            Header = L.T(tab < 0 ? label : label[..tab]),
            InputGestureText = tab < 0 ? "" : label[(tab + 1)..],
            Icon = icon is null ? null : Icons.Make(icon, 14, 1.6),
        };
        item.Click += (_, e) => click(e);
        return item;
    }
}
