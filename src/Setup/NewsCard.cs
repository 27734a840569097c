/*
 * Shows one news item as a small, non-focusing card in the corner of the work area, built top to
 * bottom from whichever of the item's fields are set. Present keeps at most one card on screen
 * through the static Current: it closes the old card before showing the new one. A card clears
 * Current on close only while it is still the current one. Colours come from hex strings and fall
 * back to the theme when missing or malformed. The card moves itself back into the corner whenever
 * it loads or changes size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;

namespace Clip.Setup;

/// <summary>One news item on screen: a small card in the bottom-right corner of the work area
/// that never takes focus, laid out from the item's own fields.</summary>
public sealed class NewsCard : Window
{
    /// <summary>The card on screen, if any.</summary>
    public static NewsCard? Current { get; private set; }

    public static NewsCard Present(NewsItem n)
    {
        // Closing the old card fires its Closed handler while Current still points at it, so
        // Current is null for a moment before the new card is set.
        Current?.Close();
        var card = new NewsCard(n);
        // The equality test stops a replaced card that closes late from clearing a newer card.
        card.Closed += (_, _) => { if (Current == card) Current = null; };
        Current = card;
        card.Show();
        return card;
    }

    /// <summary>
    /// A missing colour or one that fails to parse gives null, so callers fall back to the theme.
    /// </summary>
    static Brush? Hex(string? hex)
    {
        try { return hex is null ? null : Render.Renderer.BrushOf(hex); }
        catch (FormatException) { return null; }
    }

    private NewsCard(NewsItem n)
    {
        Toast.Card(this);
        Title = n.Title;
        Theme.Dress(this);

        // An accent panel carries white text; otherwise the theme's ink.
        var panel = Hex(n.Accent) ?? Hex(n.Background);
        Brush? ink = n.Accent is not null ? Brushes.White : null;
        // The "card" layout is 320 wide; any other value, or none, is 440.
        var stack = new StackPanel { Width = n.Layout == "card" ? 320 : 440 };
        // Adds the line only when text is non-null, but always returns the TextBlock so callers
        // can set its Opacity either way. The colour is the one passed in, else the accent ink,
        // else a live reference to the theme's Ink resource.
        TextBlock Line(string? text, double size, FontWeight weight, Brush? colour = null, double top = 6)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
            if ((colour ?? ink) is { } c) t.Foreground = c; else t.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            if (text is not null) stack.Children.Add(t);
            return t;
        }
        // With Badge "New" and Label "Pro" the line reads "New · Pro"; with only one of them set,
        // that one is shown alone.
        var label = n.Badge ?? n.Label;
        if (n.Badge is not null && n.Label is not null) label = n.Badge + " · " + n.Label;
        Line(label, 11, FontWeights.SemiBold, top: 0).Opacity = 0.8;
        // Only an absolute https address loads a picture; any other value is ignored.
        if (n.Image is { } image && Uri.TryCreate(image, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            stack.Children.Add(new Image { Source = new BitmapImage(uri), MaxHeight = 160, Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 0) });
        Line(n.Title, 17, FontWeights.SemiBold);
        Line(n.Tagline, 13, FontWeights.Normal, top: 2).Opacity = 0.85;
        Line(n.Body, 13, FontWeights.Normal);
        Line(n.OfferTop, 12, FontWeights.Normal, top: 10);
        Line(n.Offer, 28, FontWeights.Bold, Hex(n.OfferColor), top: 0);
        Line(n.OfferBottom, 12, FontWeights.Normal, top: 0);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // The main button needs both its text and its address. Clicking opens the address through
        // the shell, then closes the card.
        if (n.Button is not null && n.Url is not null)
        {
            var go = BarKit.Text(n.Button, kind: "primary");
            if (Hex(n.ButtonColor) is { } bc) go.Background = bc;
            go.Click += (_, _) => { Prompt.Shell(n.Url); Close(); };
            buttons.Children.Add(go);
        }
        if (n.Secondary is not null)
        {
            var later = BarKit.Text(n.Secondary);
            later.Click += (_, _) => Close();
            buttons.Children.Add(later);
        }
        if (buttons.Children.Count > 0) stack.Children.Add(buttons);
        Line(n.Fine, 10, FontWeights.Normal, top: 10).Opacity = 0.7;

        var card = BarKit.Card(stack, 14, new Thickness(18, 16, 18, 14));
        if (panel is not null) card.Background = panel;
        // Any non-null Pattern turns on the dot background.
        if (n.Pattern is not null)
        {
            // The content leaves the card before it goes into the grid (one parent at a time).
            card.Child = null;
            card.Child = new Grid { Children = { new Border { Background = Dots(), Opacity = 0.12, CornerRadius = new CornerRadius(14) }, new Border { Child = stack } } };
        }
        var close = BarKit.CornerClose("Close");
        close.Click += (_, _) => Close();
        Content = new Grid { Margin = new Thickness(14), Children = { card, close } };
        // The window's size is known only after layout, so the corner position is recomputed on
        // load and on every size change.
        Loaded += (_, _) => Position();
        SizeChanged += (_, _) => Position();
    }

    /// <summary>A quiet dot pattern behind the card's content.</summary>
    static Brush Dots() => new DrawingBrush(new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(4, 4), 1.2, 1.2)))
    {
        // Each 8×8 pixel tile holds one white dot of radius 1.2 at (4,4), repeated over the card.
        TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute,
        Viewbox = new Rect(0, 0, 8, 8), ViewboxUnits = BrushMappingMode.Absolute,
    };

    private void Position() => Toast.InCorner(this);
}
