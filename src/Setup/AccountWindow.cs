namespace Clip.Setup;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Clip.Ui;

/// <summary>Sign in to Solvivan. Two acts for now: <see cref="Step.SignIn"/> gives what there is to see
/// first and the choice; <see cref="Step.BeforeEdit"/> sits in front of the editor when the person
/// has never chosen. One click with the Microsoft account signed in to the PC, and that is the
/// whole gate.</summary>
public sealed class AccountWindow : Window
{
    public enum Step { SignIn, BeforeEdit }

    private const string Display = "Segoe UI Variable Display, Segoe UI";
    private const string Text = "Segoe UI Variable Text, Segoe UI";

    internal Step Shown { get; private set; }
    internal Button MicrosoftButton { get; private set; } = null!;
    internal Button NotNowButton { get; private set; } = null!;
    internal TextBlock Status { get; private set; } = null!;
    internal TextBlock Heading { get; private set; } = null!;
    internal bool Done { get; private set; }
    private readonly ContentControl _body = new();

    /// <summary>Seconds before "Continue without signing in" can be used.</summary>
    internal static int WaitSeconds = 10;
    private DispatcherTimer? _countdown;

    public AccountWindow(Step step)
    {
        Title = "Solvivan";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = false;
        // Only the first-start window gets a taskbar entry. The before-edit one belongs to the
        // editor it covers.
        ShowInTaskbar = step == Step.SignIn;
        Theme.Dress(this);
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        UseLayoutRounding = true;
        var card = new Border
        {
            Width = 420,
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(36, 34, 36, 26),
            Margin = new Thickness(24),
            Child = _body                       // the centred card, each screen in turn
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        card.BorderThickness = new Thickness(1);
        card.Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Direction = 270, Opacity = 0.18, Color = Colors.Black };
        // DragMove throws when the left button is already up by the time it runs, so that is
        // swallowed and a quick click does nothing.
        card.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        Content = card;
        KeyDown += (_, e) =>
        {
            // Escape follows the skip button, so during the countdown Escape cannot close the
            // window either.
            if (e.Key == Key.Escape && NotNowButton.IsEnabled)
            {
                Close();
            }
        };
        // Stops the countdown so no tick can touch the buttons of a closed window.
        Closed += (_, _) => _countdown?.Stop();
        Shown = step;
        Build(step);
    }

    /// <summary>Ask for sign-in before a person edits anything. Yes when allowed. Otherwise raise
    /// the sign-in window and say no.</summary>
    public static bool EnsureAllowed()
    {
        // Allowed callers go straight on. Otherwise the window is raised and the caller is told to
        // stop, without waiting for an answer.
        if (Account.Allowed)
        {
            return true;
        }
        Present(Step.SignIn);
        return false;
    }

    /// <summary>The one window on screen, if there is one.</summary>
    internal static AccountWindow? Open => _open;
    private static AccountWindow? _open;

    /// <summary>Raised after a successful sign-in from the first-start window.</summary>
    public static event Action? Completed;

    /// <summary>What the mail link sends people to. Sign-in links by email are no longer used, and
    /// anyone who still lands here with one is simply pointed at the account window.</summary>
    public static Task HandleLinkAsync(string link)
    {
        // The link itself is not read; whoever opens it gets the normal first-start window with
        // this note on it.
        var window = Present(Step.SignIn);
        window.Status.Text = "Sign-in links by email are no longer used. Continue with Microsoft instead, one click.";
        window.Status.Visibility = Visibility.Visible;
        return Task.CompletedTask;
    }

    internal void Forward()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        // More than Activate: a moment on top brings it out when it is already up somewhere behind
        // other windows.
        Topmost = true;
        Activate();
        // Topmost goes back to false right away, so the window never stays pinned above other
        // apps.
        Topmost = false;
    }

    /// <summary>The one door to sign-in. A window already there is moved forward, since there is one
    /// place for this and never two; one raised over a visible window belongs to it, so the work
    /// that asked can not go on under it.</summary>
    public static AccountWindow Present(Step step, Window? owner = null)
    {
        var window = Open;
        // An open window is reused as it is, even if it was built for the other step; the step
        // asked for now is ignored.
        if (window is { IsVisible: true })
        {
            window.Forward();
            return window;
        }
        _open = new AccountWindow(step);
        // An owner is set only when it is visible. Centring on a hidden owner would place the
        // window out of sight.
        if (owner is { IsVisible: true })
        {
            _open.Owner = owner;
            _open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Clears the single slot on close, so the next Present builds a fresh window.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Forward();
        return _open;
    }

    private static TextBlock Line(string s, double size = 14, double top = 0)
    {
        var t = new TextBlock { Text = s, FontSize = size, FontFamily = new FontFamily(Text), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, top, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        return t;
    }

    private static ControlTemplate Rounded()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        // A disabled button is dimmed to half opacity but keeps its size, so the layout does not
        // jump when the countdown ends.
        border.SetBinding(OpacityProperty, new System.Windows.Data.Binding("IsEnabled") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new EnabledOpacity() });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        t.VisualTree = border;
        return t;
    }

    /// <summary>A dim border when off so the control keeps its full shape and position, just faded.</summary>
    private sealed class EnabledOpacity : System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => v is true ? 1.0 : 0.5;
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    private static Button TextButton(string label)
    {
        // A bare ContentPresenter as the template: no chrome, no hover box, just the label, which
        // reads as a link.
        var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0), Cursor = Cursors.Hand, FontSize = 13, FontFamily = new FontFamily(Text), Padding = new Thickness(8, 4, 8, 4), Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        b.SetResourceReference(Control.ForegroundProperty, "Accent");
        return b;
    }

    /// <summary>The button Microsoft asks for: four squares and the words, always first.</summary>
    private static Button MicrosoftStyle()
    {
        var logo = new UniformGrid { Rows = 2, Columns = 2, Width = 18, Height = 18, Margin = new Thickness(0, 0, 12, 0) };
        foreach (var colour in new[] { "#F25022", "#7FBA00", "#00A4EF", "#FFB900" })
        {
            logo.Children.Add(new Border
            {
                Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFrom(colour)!,
                Margin = new Thickness(0.5)
            });
        }
        var words = new TextBlock { Text = "Continue with Microsoft", FontSize = 15, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily(Text), VerticalAlignment = VerticalAlignment.Center };
        words.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        // IsDefault makes Enter press this button wherever focus is inside the window.
        var button = new Button { Height = 46, Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand, Template = Rounded(), IsDefault = true };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(logo);
        row.Children.Add(words);
        button.Content = row;
        button.SetResourceReference(Control.BackgroundProperty, "Panel");
        button.SetResourceReference(Control.BorderBrushProperty, "Line");
        AutomationProperties.SetName(button, "Continue with Microsoft");
        return button;
    }

    internal async Task MicrosoftAsync()
    {
        // Disabled while the call runs so a second click cannot start a second sign-in.
        MicrosoftButton.IsEnabled = false;
        Status.Visibility = Visibility.Collapsed;
        // The window handle is passed so Microsoft's prompt can sit over this window.
        var error = await MicrosoftSignIn.SignInAsync(new WindowInteropHelper(this).Handle);
        MicrosoftButton.IsEnabled = true;
        // The result is read as follows: an empty string means the person closed Microsoft's
        // prompt, any other text is an error to show, and null means success.
        if (error is "")
        {
            return;                              // they closed Microsoft's own window; say nothing
        }
        if (error is not null)
        {
            Status.Text = error;
            Status.Visibility = Visibility.Visible;
            return;
        }
        Done = true;
        // The toast greets by first name when there is one, e.g. "Welcome, Ana." Otherwise it
        // falls back to the email.
        var person = Account.Current;
        Toast.Show(string.IsNullOrWhiteSpace(person?.FirstName)
            ? "You're signed in to Solvivan as " + person?.Email + "."
            : "Welcome, " + person.FirstName + ". You're signed in to Solvivan.", 3000);
        // The step is read before Close. Completed is for the first-start flow only; the
        // before-edit caller picks up again through its own Closed handler.
        var afterEdit = Shown == Step.BeforeEdit;
        Close();
        if (!afterEdit)
        {
            Completed?.Invoke();
        }
    }

    /// <summary>One line of the case for signing in, with the things it is about drawn next to it so
    /// it reads at a glance. No bullet: the pictures are doing that job.</summary>
    private static FrameworkElement Benefit(string text, params string[] icons)
    {
        // A fixed 44-wide icon column keeps every line of text starting at the same x, whether a
        // row has one icon or two.
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Width = 44, VerticalAlignment = VerticalAlignment.Center };
        foreach (var icon in icons)
        {
            strip.Children.Add(new ContentControl
            {
                Content = Icons.Make(icon, 18, 1.6),
                Margin = new Thickness(0, 0, 4, 0),
                Focusable = false
            });
        }
        // The colour is set after all icons are added so every icon follows the theme's Accent.
        foreach (ContentControl c in strip.Children)
        {
            c.SetResourceReference(Control.ForegroundProperty, "Accent");
        }
        var words = new TextBlock { Text = text, FontFamily = new FontFamily(Text), FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        words.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(strip, Dock.Left);
        row.Children.Add(strip);
        row.Children.Add(words);
        return row;
    }

    private void Build(Step step)
    {
        var beforeEdit = step == Step.BeforeEdit;
        Heading = new TextBlock { Text = beforeEdit ? "Solvivan is free. Sign in once." : "Solvivan, never miss the moment", FontFamily = new FontFamily(Display), FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        var brand = new System.Windows.Controls.Image { Source = AppIcons.Window, Width = 56, Height = 56, VerticalAlignment = VerticalAlignment.Center };
        var logoRow = new DockPanel { Margin = new Thickness(0, 0, 0, 24) };
        DockPanel.SetDock(brand, Dock.Left);
        logoRow.Children.Add(brand);
        logoRow.Children.Add(Heading);
        var cards = new StackPanel { Margin = new Thickness(2, 0, 0, 10) };
        if (beforeEdit)
        {
            // The only two things on Before edit are Microsoft and Not now; no email route. So the
            // copy says the one way in that is here, and nothing about another channel that is gone.
            cards.Children.Add(Benefit("One click with the Microsoft account on this PC. Nothing to type, no password", "sparkle"));
            cards.Children.Add(Benefit("Solvivan keeps only your name and email. Your pictures and videos stay on this PC", "shield"));
            cards.Children.Add(Benefit("You won't be asked again for 6 months", "clock"));
        }
        else
        {
            cards.Children.Add(Benefit("Hold down the left mouse button, capture anything", "image", "video"));
            cards.Children.Add(Benefit("Missed the moment? Rewind the last seconds and save them", "history"));
            cards.Children.Add(Benefit("Step-by-step guides that write themselves", "steps"));
        }
        MicrosoftButton = MicrosoftStyle();
        MicrosoftButton.Click += async (_, _) => await MicrosoftAsync();
        // Starts empty and hidden; it is filled only by an error or by the note about mail links.
        Status = L.Follow(Line("", 13, 12));
        Status.Visibility = Visibility.Collapsed;
        if (beforeEdit)
        {
            // Before they edit: optional. Going on without signing in is one click, once the
            // countdown is up.
            NotNowButton = TextButton("Continue without signing in");   // starts closed, then runs a countdown
            AutomationProperties.SetName(NotNowButton, "Continue without signing in");
            NotNowButton.IsEnabled = false;
            NotNowButton.SetResourceReference(Control.ForegroundProperty, "Muted");
            // The remaining seconds are kept per window, so each new window starts the full wait
            // again.
            var left = WaitSeconds;
            void Refresh()
            {
                // The label counts down, e.g. with WaitSeconds 10 it reads "(10)" first, then
                // "(9)" a second later, and once it reaches 0 it is plain.
                NotNowButton.Content = left > 0 ? string.Format(L.T("Continue without signing in ({0})"), left) : L.T("Continue without signing in");
            }
            Refresh();
            _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdown.Tick += (_, _) =>
            {
                left--;
                Refresh();
                // Uses <= rather than ==, so a WaitSeconds of 0 or less unlocks on the first tick
                // instead of counting down forever.
                if (left <= 0)
                {
                    _countdown!.Stop();
                    NotNowButton.IsEnabled = true;
                    NotNowButton.SetResourceReference(Control.ForegroundProperty, "Accent");
                }
            };
            _countdown.Start();
        }
        else
        {
            NotNowButton = TextButton("Not now");
        }
        NotNowButton.Click += (_, _) => Close();
        var sub = Line("Free · One click · Your name and email only", 11.5, 14);
        _body.Content = new StackPanel { Children = { logoRow, cards, MicrosoftButton, Status, NotNowButton, sub } };
        // Keyboard works without a mouse: the Microsoft button is first and would be the Enter target.
        Dispatcher.BeginInvoke(new Func<bool>(() => MicrosoftButton.Focus()));
    }
}
