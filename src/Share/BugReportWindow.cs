/*
 * Collects a bug report's title, description, expected result, attachments and destination, and
 * sends it from the same window. The constructor fills the text boxes from the BugReport. It lists
 * every tracker destination, marking those that still need settings, and preselects the saved one.
 * Each attachment check box writes straight into the report, and boxes appear only for parts the
 * report actually has. SendAsync copies the typed text into the report, sends it to the chosen
 * destination and shows the answer or the error in the status line. Changing the destination saves
 * it to the settings right away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Ui;

namespace Clip.Share;

/// <summary>
/// The form shown after a capture is answered with "Bug": what happened, what was expected, what
/// goes along, and where it is sent.
/// </summary>
public sealed class BugReportWindow : Window
{
    private readonly BugReport _report;
    private readonly TextBox _title;
    internal TextBox Happened { get; }
    private readonly TextBox _expected;
    internal ComboBox Destination { get; } = new() { Margin = new(0, 4, 0, 0) };
    internal TextBlock HiddenNote { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _send;

    /// <summary>The last send.</summary>
    internal BugTrackers.Sent? Result { get; private set; }

    public BugReportWindow(BugReport report)
    {
        _report = report;
        Theme.Dress(this);
        Title = L.T("Report a problem");
        // Width is fixed; the height follows the content, and the scroll viewer takes any
        // overflow.
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Multi-line boxes accept Enter, wrap, and are at least 64 pixels tall; single-line boxes
        // do neither.
        TextBox Box(string text, bool lines) => new()
        {
            Text = text, Margin = new(0, 4, 0, 0), Padding = new(6, 4, 6, 4),
            AcceptsReturn = lines, TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = lines ? 64 : 0,
        };
        TextBlock Label(string text) => new() { Text = L.T(text), FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 0) };
        _title = Box(report.Title, false);
        Happened = Box(report.WhatHappened, true);
        _expected = Box(report.Expected, true);

        // One item per destination; one that still needs its settings says so.
        var s = AiSettings.Load();
        foreach (var d in BugTrackers.Destinations)
        {
            // The Tag holds the destination key that sending uses. The label adds a set-up note
            // when the destination is not ready with the current settings.
            var item = new ComboBoxItem { Tag = d, Content = L.T(BugTrackers.Label(d)) + (BugTrackers.Ready(d, s) ? "" : " " + L.T("(set up in Settings → Bug reports)")) };
            Destination.Items.Add(item);
            if (d == s.BugDestination) Destination.SelectedItem = item;
        }
        // With no saved destination among the items, the entry for "Copy" is chosen.
        if (Destination.SelectedItem is null) Destination.SelectedIndex = BugTrackers.Destinations.ToList().IndexOf("Copy");
        Destination.SelectionChanged += (_, _) =>
        {
            // Settings are loaded fresh, so a change saved elsewhere while the window was open is
            // not overwritten by the copy read at startup.
            var st = AiSettings.Load();
            st.BugDestination = (string)((ComboBoxItem)Destination.SelectedItem).Tag;
            st.Save();
        };

        // What goes along: each switch leaves its part out of the message and the files.
        CheckBox Include(string text, bool on, Action<bool> set)
        {
            // Checking or unchecking calls set, which changes the report at once, so SendAsync
            // needs no extra step to read the boxes.
            var c = new CheckBox { Content = L.T(text), IsChecked = on, Margin = new(0, 6, 0, 0) };
            c.Checked += (_, _) => set(true);
            c.Unchecked += (_, _) => set(false);
            return c;
        }
        var includes = new StackPanel();
        if (report.ReplayPath is not null)
            includes.Children.Add(Include($"The replay (the last {report.ReplaySeconds:0.#} s)", report.IncludeReplay, v => report.IncludeReplay = v));
        includes.Children.Add(Include("The screenshot", report.IncludeScreenshot, v => report.IncludeScreenshot = v));
        if (report.Clicks.Count > 0)
            includes.Children.Add(Include("Where I clicked", report.IncludeClicks, v => report.IncludeClicks = v));
        includes.Children.Add(Include("System details (Windows, screens, memory)", report.IncludeSystem, v => report.IncludeSystem = v));
        if (!string.IsNullOrWhiteSpace(report.Url))
            includes.Children.Add(Include("The web address", report.IncludeUrl, v => report.IncludeUrl = v));

        HiddenNote.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        HiddenNote.Text = report.Hidden.Length > 0
            ? "Solvivan hid " + report.Hidden + " before sending."
            : L.T("Solvivan checked for private details; none were found.");

        // The replay, or else the screenshot, as a preview.
        var preview = new Image { MaxHeight = 220, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 0, 0, 4) };
        // The replay is preferred over the screenshot, and the file must exist. OnLoad reads the
        // file during EndInit so it is not held open. Any failure leaves the preview empty.
        if ((report.ReplayPath ?? report.ScreenshotPath) is { } shown && File.Exists(shown))
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(shown);
                b.EndInit();
                preview.Source = b;
            }
            catch { /* no preview */ }

        // IsDefault lets Enter send from the single-line title box; the multi-line boxes keep
        // Enter for new lines.
        _send = new Button { Content = L.T("Send"), Padding = new(16, 6, 16, 6), IsDefault = true };
        _send.SetResourceReference(StyleProperty, "Primary");
        _send.Click += async (_, _) => await SendAsync();
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var bottom = new DockPanel { Margin = new(0, 16, 0, 0) };
        // Docked right, Send stays at the edge, and the status text, added last, fills the rest of
        // the row.
        DockPanel.SetDock(_send, Dock.Right);
        bottom.Children.Add(_send);
        bottom.Children.Add(_status);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new(20),
                Children =
                {
                    preview,
                    Label("Title"), _title,
                    Label("What happened"), Happened,
                    Label("What did you expect?"), _expected,
                    Label("Send along"), includes,
                    HiddenNote,
                    Label("Send to"), Destination,
                    bottom,
                },
            },
        };
    }

    /// <summary>Copies the form into the report and sends it where chosen; a refusal is shown here, not thrown.</summary>
    internal async Task SendAsync()
    {
        // A blank title keeps the report's own title. The description and the expected result are
        // copied exactly as typed.
        _report.Title = _title.Text.Trim().Length > 0 ? _title.Text.Trim() : _report.Title;
        _report.WhatHappened = Happened.Text;
        _report.Expected = _expected.Text;
        var where = (string)((ComboBoxItem)Destination.SelectedItem).Tag;
        // The button stays disabled while the send runs, which stops a second send; the finally
        // enables it again after success or failure.
        _send.IsEnabled = false;
        _status.Text = L.T("Sending…");
        try
        {
            Result = await BugTrackers.SendAsync(_report, where);
            // The plain "Sending…" text is replaced by the result message, followed by a clickable
            // link when the tracker returns one.
            _status.Inlines.Clear();
            _status.Inlines.Add(Result.Message);
            if (Result.Link is { } link)
            {
                var a = new Hyperlink(new Run(" " + link));
                a.Click += (_, _) => Prompt.Shell(link);
                _status.Inlines.Add(a);
            }
        }
        catch (Exception x) { _status.Text = x.Message; }   // a tracker not set up, a timeout, a refusal
        finally { _send.IsEnabled = true; }
    }
}
