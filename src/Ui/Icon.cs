using System.Windows;
using System.Windows.Controls;

namespace Clip.Ui;

/// <summary>The icon key on a control (ui:Icon.Name); an empty content control draws that icon.</summary>
public static class Icon
{
    public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
        "Name", typeof(string), typeof(Icon), new PropertyMetadata(null, (d, e) =>
        {
            if (d is ContentControl { Content: null } c && e.NewValue is string name)
                c.Content = Icons.Make(name, 16, 1.6);
        }));

    public static void SetName(DependencyObject d, string value) => d.SetValue(NameProperty, value);
    public static string GetName(DependencyObject d) => (string)d.GetValue(NameProperty);
}
