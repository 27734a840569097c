/*
 * A WPF window for viewing and changing the settings of one shared link. The constructor builds
 * the whole layout in code: a header with Copy, Open and Embed buttons, a scrolling form, and a
 * Save/Close bar. It also hooks Loaded to LoadAsync, which fetches stats, viewers and comments and
 * fills the controls. SaveAsync sends the form as a dictionary and then calls LoadAsync again, so
 * the window shows what the server now holds. The Keep checkbox bypasses Save: each click goes
 * straight through SetKeepAsync. Both paths report progress and errors in the shared Status text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Clip.Ui;

namespace Clip.Share;

/// <summary>
/// Options for one shared link: who watched, comments, the button on the page, how long it is
/// kept and who can watch.
/// </summary>
public sealed class LinkOptionsWindow : Window
{
    /// <summary>
    /// Not readonly because SetKeepAsync replaces it with the link the server returns, and ShowKeep
    /// and the Embed button read this field rather than the constructor argument.
    /// </summary>
    private SolvivanLinks.Link _link;
    /// <summary>
    /// Settings from the last successful LoadAsync; stays null when the stats call fails or has no
    /// entry for this link.
    /// </summary>
    private LinkExtras.Settings? _was;

    internal CheckBox Keep { get; } = new() { Content = "Keep this link until I stop sharing it", Margin = new(0, 6, 0, 0) };
    internal TextBlock KeepNote { get; } = new() { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0) };
    internal Button EmbedButton { get; }
    internal TextBlock Summary { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) };
    internal TextBox CtaLabel { get; } = new() { Margin = new(0, 4, 0, 0) };
    internal TextBox CtaUrl { get; } = new() { Margin = new(0, 4, 0, 0) };
    internal CheckBox Comments { get; } = new() { Content = "Comments", Margin = new(0, 6, 0, 0) };
    internal CheckBox Reactions { get; } = new() { Content = "Emoji reactions", Margin = new(0, 6, 0, 0) };
    internal CheckBox Insights { get; } = new() { Content = "Count views and how far people watch", Margin = new(0, 6, 0, 0) };
    internal CheckBox AskEmail { get; } = new() { Content = "Ask for an email before watching (you'll see who watched)", Margin = new(0, 6, 0, 0) };
    internal PasswordBox Password { get; } = new() { Margin = new(0, 4, 0, 0) };
    /// <summary>
    /// Starts hidden; LoadAsync shows it only when the server reports that the link already has a
    /// password.
    /// </summary>
    internal CheckBox RemovePassword { get; } = new() { Content = "Remove the password", Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    internal StackPanel Viewers { get; } = new();
    internal StackPanel CommentList { get; } = new();
    internal Button SaveButton { get; }
    internal TextBlock Status { get; } = new() { Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public LinkOptionsWindow(SolvivanLinks.Link link, Window? owner = null)
    {
        _link = link;
        Owner = owner;
        // A blank title falls back to the URL, both here and as "Shared link" in the header.
        Title = L.T("Link options") + " · " + (string.IsNullOrWhiteSpace(link.Title) ? link.Url : link.Title);
        Width = 560;
        Height = 720;
        MinWidth = 460;
        MinHeight = 420;
        // With no owner there is nothing to centre on, so the window centres on the screen.
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var copyButton = new Button { Content = L.T("Copy"), Margin = new(10, 0, 0, 0), Padding = new(10, 2, 10, 2) };
        copyButton.Click += (_, _) =>
        {
            // Uses the link captured at construction, not _link, so it copies the URL as first
            // passed in.
            SafeClipboard.SetText(link.Url);
            Toast.Show(L.T("Link copied"));
        };
        var openButton = new Button { Content = L.T("Open"), Margin = new(6, 0, 0, 0), Padding = new(10, 2, 10, 2) };
        openButton.Click += (_, _) => Prompt.Shell(link.Url);
        EmbedButton = new Button { Content = L.T("Embed"), Margin = new(6, 0, 0, 0), Padding = new(10, 2, 10, 2),
                                   ToolTip = "Copy the code that plays it inside Notion, Confluence, Jira, a help centre or a web page" };
        EmbedButton.Click += async (_, _) =>
        {
            // Reads _link at click time, so the embed code follows any link SetKeepAsync has
            // swapped in.
            SafeClipboard.SetText(await SolvivanLinks.EmbedCodeAsync(_link));
            Toast.Show(L.T("Embed code copied: paste it into Notion, Confluence or a web page"));
        };

        var head = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = string.IsNullOrWhiteSpace(link.Title) ? "Shared link" : link.Title,
                                FontSize = 20, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new(0, 4, 0, 0),
                    Children =
                    {
                        new TextBlock { Text = link.Url.Replace("https://", ""), Foreground = Theme.Brush("Muted"),
                                        VerticalAlignment = VerticalAlignment.Center },
                        copyButton,
                        openButton,
                        EmbedButton,
                    },
                },
                Summary,
            },
        };

        // Lives inside the ScrollViewer added below, so it scrolls while the header and action bar
        // stay fixed.
        var form = new StackPanel
        {
            Margin = new(0, 0, 8, 0),
            Children =
            {
                // Who watched
                Label("WHO WATCHED"),
                Viewers,

                // Comments
                Label("COMMENTS"),
                CommentList,

                // The page the link opens
                Label("ON THE PAGE"),
                Field("A button under the video, its text"), CtaLabel,
                Field("…and where it goes (https://…)"), CtaUrl,
                Comments,
                Reactions,

                Label("HOW LONG"),
                Keep, KeepNote,

                Label("WHO CAN WATCH"),
                AskEmail,
                Field("Password"), Password, RemovePassword,
                Note("Anyone with the link and the password can watch. Leave empty to keep things as they are."),

                Label("INSIGHTS"),
                Insights,
                Note("Views are counted anonymously (a random number in the viewer's browser) unless you ask for emails. Nothing follows viewers anywhere else."),
            },
        };

        // Initialised from the link before LoadAsync runs. A click saves at once through
        // SetKeepAsync instead of waiting for Save.
        Keep.IsChecked = link.Kept;
        ShowKeep();
        Keep.Click += async (_, _) => await SetKeepAsync(Keep.IsChecked == true);

        // These controls have separate TextBlock captions that are not tied to them, so screen
        // readers get names from here.
        AutomationProperties.SetName(CtaLabel, "Button text");
        AutomationProperties.SetName(CtaUrl, "Button link");
        AutomationProperties.SetName(Password, "Password");

        // IsDefault lets Enter trigger Save and IsCancel lets Escape close. FindResource throws if
        // the application has no "Primary" style.
        SaveButton = new Button { Content = L.T("Save"), Style = (System.Windows.Style)Application.Current.FindResource("Primary"),
                                  Padding = new(20, 6, 20, 6), IsDefault = true };
        var closeButton = new Button { Content = L.T("Close"), Margin = new(8, 0, 0, 0), Padding = new(16, 6, 16, 6), IsCancel = true };
        closeButton.Click += (_, _) => Close();
        SaveButton.Click += async (_, _) => await SaveAsync();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { SaveButton, closeButton } };
        // Buttons are added first and docked right, so Status, the last child, fills the remaining
        // width to their left.
        DockPanel.SetDock(buttons, Dock.Right);
        var actions = new DockPanel
        {
            Margin = new(0, 14, 0, 0),
            Children =
            {
                buttons,
                Status,
            },
        };

        // The ScrollViewer is the last child and so fills the space between the docked header and
        // action bar.
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new(22, 18, 22, 18),
            Children =
            {
                head,
                actions,
                new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0, 6, 0, 0), Content = form },
            },
        };

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// StatsAsync returns stats for every link. A null result means the server could not be
    /// reached, while a missing entry means no numbers yet. In both cases the method returns before
    /// touching settings, viewers or comments, so those keep whatever they showed before.
    /// </summary>
    internal async Task LoadAsync()
    {
        Summary.Text = L.T("Loading…");
        var all = await LinkExtras.StatsAsync();
        var me = all?.FirstOrDefault(s => s.Id == _link.Id);
        if (me == null)
        {
            Summary.Text = all == null ? L.T("Can't reach Solvivan right now. Check the connection.") : L.T("No numbers for this link yet.");
            return;
        }

        Summary.Text = Describe(me);
        _was = me.Settings;
        CtaLabel.Text = me.Settings.CtaLabel ?? "";
        CtaUrl.Text = me.Settings.CtaUrl ?? "";
        Comments.IsChecked = me.Settings.Comments;
        Reactions.IsChecked = me.Settings.Reactions;
        Insights.IsChecked = me.Settings.Insights;
        AskEmail.IsChecked = me.Settings.AskEmail;
        RemovePassword.Visibility = me.Settings.Password ? Visibility.Visible : Visibility.Collapsed;
        Password.ToolTip = me.Settings.Password ? L.T("This link has a password. Type a new one to change it.") : null;

        // Cleared first because LoadAsync also runs again after each save and would otherwise
        // duplicate rows.
        Viewers.Children.Clear();
        var viewers = await LinkExtras.ViewersAsync(_link.Id);
        if (viewers.Count == 0) Viewers.Children.Add(new TextBlock { Text = L.T("Nobody yet."), Foreground = Theme.Brush("Muted") });
        // At most 50 rows are shown. A video viewer with Percent 80, Plays 3, last seen two hours
        // ago reads "watched 80% · 3 times · 2 h ago"; other kinds say "looked", and a single play
        // omits the count.
        foreach (var v in viewers.Take(50))
            Viewers.Children.Add(Row(
                v.Email ?? L.T("Someone"),
                (me.Kind == "video" ? $"watched {v.Percent}%" : "looked") + (v.Plays > 1 ? $" · {v.Plays} times" : "") + " · " + Ago(v.LastAt), null));

        CommentList.Children.Clear();
        // Comments already marked hidden are left out, so only visible ones get a Hide button.
        var comments = (await LinkExtras.CommentsAsync(_link.Id)).Where(c => !c.Hidden).ToList();
        if (comments.Count == 0) CommentList.Children.Add(new TextBlock { Text = L.T("No comments yet."), Foreground = Theme.Brush("Muted") });
        foreach (var c in comments)
        {
            var hide = new Button { Content = L.T("Hide"), Padding = new(10, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(hide, "Hide the comment from " + c.Name);
            // T is a position in seconds. For 125.7, (int)t is 125, giving 125/60 = 2 and 125%60 =
            // 5, shown as "at 2:05".
            var row = Row(c.Name + (c.T is { } t ? $"  ·  at {(int)t / 60}:{(int)t % 60:00}" : ""), c.Body, hide);
            // The button is disabled before the request so a second click cannot send it twice.
            // Only this row is removed afterwards, without a reload.
            hide.Click += async (_, _) =>
            {
                hide.IsEnabled = false;
                await LinkExtras.HideCommentAsync(c.Id);
                CommentList.Children.Remove(row);
            };
            CommentList.Children.Add(row);
        }
    }

    /// <summary>
    /// Days left are rounded up and never shown below 1. With 2.1 days left, Ceiling gives 3; an
    /// expired link or 0.2 days still shows "1 days".
    /// </summary>
    private void ShowKeep() => KeepNote.Text = _link.Kept
        ? L.T("Kept: it works until you stop sharing it. You can keep 5 GB of links.")
        : $"{L.T("Works until")} {_link.Expires.ToLocalTime():d} ({Math.Max(1, (int)Math.Ceiling((_link.Expires - DateTime.UtcNow).TotalDays))} {L.T("days")}).";

    /// <summary>
    /// The checkbox is disabled while the request runs. In finally it is reset from _link.Kept, so
    /// after a failure it snaps back to the last known state and the error text stays in Status.
    /// </summary>
    internal async Task SetKeepAsync(bool keep)
    {
        Keep.IsEnabled = false;
        try
        {
            _link = await SolvivanLinks.KeepAsync(_link, keep);
            Status.Text = keep ? L.T("This link is kept until you stop sharing it.") : L.T("This link now works for 30 days.");
        }
        catch (Exception e) { Status.Text = e.Message; }
        finally
        {
            Keep.IsChecked = _link.Kept;
            ShowKeep();
            Keep.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the short fallback only when views, comments and reactions are all zero. For
    /// example, Views 3, People 2, a video with AvgPercent 64, Comments 1 and Reactions 0 gives "3
    /// views · 2 people · 64% watched on average · 1 comment".
    /// </summary>
    internal static string Describe(LinkExtras.Stats s)
    {
        if (s.Views == 0 && s.Comments == 0 && s.Reactions == 0)
            return L.T("Nobody has opened it yet.");
        var parts = new List<string>
        {
            $"{s.Views} {(s.Views == 1 ? "view" : "views")}",
            $"{s.People} {(s.People == 1 ? "person" : "people")}",
        };
        if (s.Kind == "video" && s.People > 0) parts.Add($"{s.AvgPercent}% watched on average");
        if (s.Comments > 0) parts.Add($"{s.Comments} {(s.Comments == 1 ? "comment" : "comments")}");
        if (s.Reactions > 0) parts.Add($"{s.Reactions} {(s.Reactions == 1 ? "reaction" : "reactions")}");
        return string.Join(" · ", parts);
    }

    private static string Ago(DateTime at)
    {
        // The input is converted to UTC before subtracting, because the difference is taken
        // against DateTime.UtcNow.
        var d = DateTime.UtcNow - at.ToUniversalTime();
        // Each unit is truncated. 90 minutes is not under an hour, so it gives "1 h ago"; 59
        // seconds gives "just now".
        return d.TotalMinutes < 1 ? "just now" : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} min ago" : d.TotalDays < 1 ? $"{(int)d.TotalHours} h ago" : $"{(int)d.TotalDays} d ago";
    }

    /// <summary>
    /// When an action is given, it is added before the text and docked right, so the text fills
    /// whatever width is left.
    /// </summary>
    private static FrameworkElement Row(string title, string sub, Button? action)
    {
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = sub, Foreground = Theme.Brush("Muted"), TextWrapping = TextWrapping.Wrap, FontSize = 12.5 },
            },
        };
        var row = new DockPanel { Margin = new(0, 6, 0, 0) };
        if (action != null)
        {
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }

        row.Children.Add(text);
        return row;
    }

    internal async Task SaveAsync()
    {
        var url = CtaUrl.Text.Trim();
        // The button's link has to be https://.
        if (url.Length > 0 && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Status.Text = L.T("The button's link must start with https://");
            CtaUrl.Focus();
            return;
        }

        // All six settings are sent on every save, trimmed where they are text.
        var set = new Dictionary<string, object?>
        {
            ["cta_label"] = CtaLabel.Text.Trim(),
            ["cta_url"] = url,
            ["comments"] = Comments.IsChecked == true,
            ["reactions"] = Reactions.IsChecked == true,
            ["insights"] = Insights.IsChecked == true,
            ["ask_email"] = AskEmail.IsChecked == true,
        };
        // An empty field leaves the current password alone; asking for it to go has to be said out loud.
        if (Password.Password.Length > 0) set["password"] = Password.Password;
        else if (RemovePassword.IsChecked == true) set["password"] = "";

        // Save stays disabled until finally, which also re-enables it after an error.
        SaveButton.IsEnabled = false;
        Status.Text = L.T("Saving…");
        try
        {
            await LinkExtras.SaveSettingsAsync(_link.Id, set);
            // The password box is cleared only after a successful save, so a failed attempt keeps
            // the typed value for a retry.
            Password.Clear();
            RemovePassword.IsChecked = false;
            Status.Text = L.T("Saved: the page changes right away.");
            // Reloading refreshes the summary, lists and the RemovePassword visibility from what
            // the server stored.
            await LoadAsync();
        }
        catch (Exception e) { Status.Text = e.Message; }
        finally { SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Each helper passes its text through L.T. Label also needs a "Label" style in the application
    /// resources.
    /// </summary>
    internal static TextBlock Label(string text) => new() { Text = L.T(text), Style = (System.Windows.Style)Application.Current.FindResource("Label"), Margin = new(0, 18, 0, 2) };
    internal static TextBlock Field(string text) => new() { Text = L.T(text), Margin = new(0, 8, 0, 0) };
    internal static TextBlock Note(string text) => new() { Text = L.T(text), Foreground = Theme.Brush("Muted"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0) };
}
