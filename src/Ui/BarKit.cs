using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Clip.Ui;

// Shared touch between the toolbars: a section is a rounded card
// sitting on the bar, a tile is one action in it.
//
// Control colours are bound, not read. A Brush binds as dynamic
// resource, so swapping the theme dictionary (which re-points keys rather
// than editing them) recolours a tile or a swatch the instant the
// theme changes, and a control built inside the toolbar's lifetime
// does not bake the light theme's names.

public static class BarKit
{
    // One edge in the Line colour: darker than the card in light mode,
    // a hair lighter in dark mode, where a darker edge would be no line at all.
    public static Border Card(UIElement child, double radius = 12, Thickness? padding = null)
    {
        // Only the shadow is looked up once; it does not follow a theme swap the way the brushes
        // below do.
        var b = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(5),
            BorderThickness = new Thickness(1),
            Child = child,
            Effect = (Effect)System.Windows.Application.Current.FindResource("CardShadow"),
        };
        // Resource references, not FindResource values, so a theme swap recolours the card live.
        b.SetResourceReference(Border.BackgroundProperty, "Panel");
        b.SetResourceReference(Border.BorderBrushProperty, "Line");
        // Sets inherited text colour for everything inside the card.
        b.SetResourceReference(TextElement.ForegroundProperty, "Ink");
        return b;
    }

    public static Button Tile(string icon, string label, string? tip = null)
    {
        var iconEl = Icons.Make(icon, 16, 1.6);
        iconEl.HorizontalAlignment = HorizontalAlignment.Center;
        var b = new Button
        {
            Style = (Style)System.Windows.Application.Current.FindResource("Btn"),
            MinWidth = 44,
            Height = 38,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(1, 0, 1, 0),
            Background = Brushes.Transparent,
            ToolTip = tip is null ? null : L.T(tip),
            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    iconEl,
                    new TextBlock { Text = L.T(label), FontSize = 10, Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Center },
                },
            },
        };
        // Bound after construction so the Btn style does not freeze a theme-specific foreground.
        b.SetResourceReference(Control.ForegroundProperty, "Ink");
        // Named with the untranslated key, while the visible label goes through L.T.
        AutomationProperties.SetName(b, label);
        return b;
    }

    // The caption under a tile's icon.
    public static TextBlock TileLabel(Button tile)
        => (TextBlock)((StackPanel)tile.Content).Children[1];

    // A flat (not accent) tile kept lit while its mode is on.
    public static void Light(Control b, bool on)
    {
        // Both states rebind the foreground, so toggling never leaves a stale accent colour
        // behind.
        if (on) { b.SetResourceReference(Control.BackgroundProperty, "AccentSoft"); b.SetResourceReference(Control.ForegroundProperty, "AccentOn"); }
        else { b.Background = Brushes.Transparent; b.SetResourceReference(Control.ForegroundProperty, "Ink"); }
    }

    // A header/top-bar icon button, dressed per theme.
    public static Button Icon(string icon, string name, string? tip = null, double size = 28)
    {
        // The tooltip falls back to the name, so every icon button shows some text on hover.
        var b = new Button
        {
            Style = (Style)System.Windows.Application.Current.FindResource("IconBtn"),
            Width = size,
            Height = size,
            Content = Icons.Make(icon, 16, 1.6),
            ToolTip = L.T(tip ?? name),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(b, name); // glyph-only content names itself "chevron" in UIA
        return b;
    }

    // A text control (OK, Cancel, Save…): Secondary, or the accent Primary
    // that every dialog must have exactly one of.
    public static Button Text(string text, string? tip = null, string kind = "plain")
    {
        var b = new Button
        {
            Content = L.T(text),
            ToolTip = tip is null ? null : L.T(tip),
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)System.Windows.Application.Current.FindResource(kind == "plain" ? "Secondary" : "Primary"),
        };
        // A red kind wears the app's one warning colour.
        if (kind == "red") b.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
        AutomationProperties.SetName(b, text); // Narrator read a bare "button" here
        return b;
    }

    // A close corner that is its own button. The glyph is a cross at half
    // weight on a small rounded square.
    public static Button CornerClose(string tip)
    {
        // A custom template replaces the default chrome, so hover and press visuals come only from
        // what is built here.
        var vis = new ControlTemplate(typeof(Button));
        var box = new FrameworkElementFactory(typeof(Border), "bd");
        box.SetResourceReference(Border.BackgroundProperty, "Panel");
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        var x = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        x.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M4.75,4.75 L9.25,9.25 M9.25,4.75 L4.75,9.25"));
        // Stretch None keeps the cross at its drawn 4.5-unit span, centred by path coordinates
        // inside a 16-pixel box.
        x.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.None);
        x.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");
        x.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.4);
        x.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        x.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        box.AppendChild(x);
        vis.VisualTree = box;

        var b = new Button
        {
            Width = 16,
            Height = 16,
            Template = vis,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 6, 0, 0),
            ToolTip = L.T(tip),
            Effect = (Effect)System.Windows.Application.Current.FindResource("SoftShadow"),
            FocusVisualStyle = (Style)System.Windows.Application.Current.FindResource("FocusRing"),
        };
        // Always "Close" whatever the tip says, and not passed through L.T.
        AutomationProperties.SetName(b, "Close");
        return b;
    }

    // A tile in the kind selector.
    public static Button Kind(string icon, string text, string tip)
    {
        var b = new Button
        {
            Style = (Style)System.Windows.Application.Current.FindResource("Btn"),
            Height = 30,
            Padding = new Thickness(10, 0, 12, 0),
            Margin = new Thickness(0),
            ToolTip = L.T(tip),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Icons.Make(icon, 16, 1.6),
                    new TextBlock { Text = L.T(text), FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        AutomationProperties.SetName(b, text);
        return b;
    }

    // The Screen/Window/Etc. pill: the whole selector sits on a recessed Canvas
    // capsule and the current pick rises to a brighter pill with a shadow. One
    // glance reads as a switch, where four unfriendly buttons read as a form.
    public static Border KindTrack(params Button[] sides)
    {
        // Buttons keep their given order; an empty call yields an empty capsule.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var s in sides) row.Children.Add(s);
        var track = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 4, 0),
            Child = row,
        };
        track.SetResourceReference(Border.BackgroundProperty, "Canvas");
        return track;
    }

    /// <summary>
    /// Callers dress every side on each change, with on true for exactly one, so one pill rises at
    /// a time.
    /// </summary>
    public static void DressKind(Button b, bool on)
    {
        if (on)
        {
            b.SetResourceReference(Control.BackgroundProperty, "Panel");
            b.SetResourceReference(Control.ForegroundProperty, "AccentOn");
            // The shadow is what lifts the picked pill off the recessed Canvas track.
            b.Effect = (Effect)System.Windows.Application.Current.FindResource("SoftShadow");
        }
        else
        {
            b.Background = Brushes.Transparent;
            b.SetResourceReference(Control.ForegroundProperty, "Ink");
            // Clearing the effect matters, since a shared shadow left on would make two sides look
            // picked.
            b.Effect = null;
        }
    }

    // An accent pill for the bar's one primary action: red with a white dot
    // while recording, blue otherwise.
    public static Button Main(string text, bool red, string tip)
    {
        // The colour is fixed at creation; a change of recording state means building a new
        // button, as only the label can be retitled.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(8), Height = 32, MinWidth = 100,
            Padding = new Thickness(16, 0, 16, 0),
            Background = new SolidColorBrush(red ? Color.FromRgb(0xE5, 0x48, 0x4D) : Color.FromRgb(0x00, 0x71, 0xE3)),
        };
        // Centred so the dot and text stay in the middle when MinWidth widens the pill past its
        // content.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The dot is added only when red, which is why MainLabel finds the text by type instead of
        // by index.
        if (red)
            panel.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Fill = Brushes.White,
                Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        panel.Children.Add(new TextBlock
        {
            Text = L.T(text), FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        });
        pill.Child = panel;
        // A transparent, padding-free button lets the rounded pill be the whole visible shape.
        var b = new Button
        {
            Style = (Style)System.Windows.Application.Current.FindResource("Btn"),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Content = pill,
            Cursor = Cursors.Hand,
            Margin = new Thickness(2, 0, 2, 0),
            ToolTip = L.T(tip),
        };
        // The name is set once here, so relabelling through MainLabel does not update what
        // Narrator reads.
        AutomationProperties.SetName(b, text);
        return b;
    }

    // The recording bar's one primary action is a labelled control, never an
    // icon-only button with the state left unsaid. Returns its label for relabelling.
    public static TextBlock MainLabel(Button b)
        => ((StackPanel)((Border)b.Content).Child).Children.OfType<TextBlock>().First();

    // A thin vertical hairline between tile groups.
    public static Border Divider(double height = 22)
    {
        var d = new Border
        {
            Width = 1,
            Height = height,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shares the Line key with card edges so dividers match borders in both themes.
        d.SetResourceReference(Border.BackgroundProperty, "Line");
        return d;
    }

    // A small wrapped note line (drawer hints) in the muted colour.
    public static TextBlock Muted(string text, double size = 11)
    {
        var t = new TextBlock
        {
            Text = L.T(text),
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
        };
        // Bound rather than set, so the note recolours with the theme.
        t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return t;
    }
}
