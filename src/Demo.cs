using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip;

/// <summary>The made-up app screens the self-tests capture, edit and redact: a billing page, a failed
/// deploy and a team chat, each holding the text and the secrets the checks look for.</summary>
public static class Demo
{
    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(31, 35, 40));
    static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(96, 104, 115));

    static TextBlock T(string text, double size = 18, bool bold = false, Brush? fg = null) => new()
    {
        Text = text, FontSize = size, FontFamily = new FontFamily("Segoe UI"), Foreground = fg ?? Ink,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 4, 0, 4),
    };

    static Border Box(Color bg, params UIElement[] lines)
    {
        var panel = new StackPanel();
        foreach (var l in lines) panel.Children.Add(l);
        return new Border
        {
            Background = new SolidColorBrush(bg), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 14, 20, 14), Margin = new Thickness(0, 0, 0, 18), Child = panel,
        };
    }

    /// <summary>A screen of the app: a top bar with the app's name, then the page.</summary>
    static Grid Page(string app, UIElement body)
    {
        var g = new Grid { Background = Brushes.White };
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
        g.RowDefinitions.Add(new RowDefinition());
        var top = new Border { Background = new SolidColorBrush(Color.FromRgb(36, 41, 47)), Padding = new Thickness(28, 0, 0, 0),
            Child = new TextBlock { Text = app, FontSize = 22, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center } };
        g.Children.Add(top);
        var scroll = new Border { Padding = new Thickness(96, 24, 96, 0), Child = body };
        Grid.SetRow(scroll, 1);
        g.Children.Add(scroll);
        return g;
    }

    /// <summary>The "Acme Cloud" billing page with a declined card.</summary>
    public static FrameworkElement MockBilling()
    {
        var body = new StackPanel();
        body.Children.Add(T("Billing settings", 30, true));
        body.Children.Add(Box(Color.FromRgb(253, 236, 236),
            T("Payment failed: your card was declined", 22, true, new SolidColorBrush(Color.FromRgb(180, 35, 24))),
            T("Invoice INV-20931 for $1,240.00 could not be charged. Update the payment method to keep your workspace.", 16, false, Muted)));
        // The plan and the heading put the card number and the key where the filmed markup's redactions go.
        body.Children.Add(Box(Color.FromRgb(246, 248, 250), T("Plan: Team · 24 seats · renews on 1 March")));
        body.Children.Add(T("Payment method", 16, true));
        body.Children.Add(Box(Color.FromRgb(246, 248, 250),
            T("Account owner: Maria Kovacs · maria.kovacs@northwind.example · +1 555 0142"),
            T("Card: Visa 4242 4242 4242 4242 · expires 08/27 · declined"),
            T("Billing contact: Dana Whitfield · dana.whitfield@mail.example"),
            T("Last sign-in from 203.0.113.42"),
            T("API key: sk_live_51HxQ2eZvKYlo2C8Nw4r7TgM")));
        body.Children.Add(T("Payment history", 20, true));
        body.Children.Add(T("INV-20918 · paid · $1,240.00     INV-20931 · declined · $1,240.00", 16, false, Muted));
        return Page("Acme Cloud Console", body);
    }

    /// <summary>A CI page with the failed deploy card (its title's grandparent is the card).</summary>
    public static FrameworkElement MockError()
    {
        var body = new StackPanel();
        body.Children.Add(T("Deployments · production", 28, true));
        body.Children.Add(Box(Color.FromRgb(253, 236, 236),
            T("Deploy failed", 24, true, new SolidColorBrush(Color.FromRgb(180, 35, 24))),
            T("Build #4812 · step \"push image\" · Error: connect ETIMEDOUT registry.acme.example:443", 16),
            T("Retry…", 16, true, new SolidColorBrush(Color.FromRgb(9, 105, 218)))));
        body.Children.Add(Box(Color.FromRgb(246, 248, 250),
            T("Environment", 18, true),
            T("GITHUB_TOKEN=ghp_7fQ2mXr9LkT4vW8yZ3bN6cP1sD5hJ0aE", 15, false, Muted),
            T("DB_PASSWORD=Winter2026!", 15, false, Muted),
            T("PAYOUT_IBAN=DE89 3704 0044 0532 0130 00", 15, false, Muted)));
        return Page("Acme CI", body);
    }

    /// <summary>A team chat open on the "#support" channel.</summary>
    public static FrameworkElement MockChat()
    {
        var body = new StackPanel();
        body.Children.Add(T("#support", 28, true));
        body.Children.Add(Box(Color.FromRgb(246, 248, 250),
            T("Priya · 9:12", 15, true, Muted), T("The deploy to production failed again — build #4812 times out.")));
        body.Children.Add(Box(Color.FromRgb(246, 248, 250),
            T("Tom · 9:14", 15, true, Muted), T("Can someone with maintainer rights press Retry? Billing also shows a declined card.")));
        return Page("Team chat", body);
    }

    /// <summary>Lays out an element at w×h and renders it at 96 dpi.</summary>
    public static BitmapSource RenderElement(FrameworkElement e, int w, int h)
    {
        e.Measure(new Size(w, h));
        e.Arrange(new Rect(0, 0, w, h));
        e.UpdateLayout();
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(e);
        bmp.Freeze();
        return bmp;
    }
}
