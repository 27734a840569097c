/*
 * Self-test checks on the run's service that cover the screen-memory settings, building a bug
 * report from a live capture, and sending that report to issue trackers. MemorySettings saves
 * values through the settings window, confirms them in the running service and in the reloaded
 * settings, then writes the defaults back. BugReport clicks through a throwaway window that shows
 * private-looking text and runs a hold capture with hooks that force the selection and the Bug
 * action. The report is then checked for replay frames, hidden details, click marks and system
 * details. SendToTrackers uses whatever report is in svc.LastBugReport, such as the one BugReport
 * leaves, and sends it to a local mock server before restoring settings and endpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Share;
using Clip.Ui;

namespace Clip;

public static partial class SelfTestAll
{
// The settings, bug report and library checks read the run's service and library.
private sealed partial class RunState
{
    internal async Task<(bool ok, string info)> MemorySettings()
    {
        // Settle after Show lets layout finish so the tooltip and combo items can be read.
        var w = new SettingsWindow(null, svc);
        w.Show();
        await Settle();
        // The casts assume the info tooltip is a ToolTip wrapping a TextBlock and throw otherwise.
        string tip = ((TextBlock)((ToolTip)w.MemoryInfo.ToolTip).Content).Text;
        // Memory choices are read from the items' int Tags in list order, so the result expects
        // the first to be 5 and the last 60.
        var mem = w.MemoryCombo.Items.Cast<ComboBoxItem>().Select(i => (int)i.Tag!).ToList();
        // First throws if no item is tagged 10.
        w.MemoryCombo.SelectedItem = w.MemoryCombo.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag! == 10);
        w.HoldExclude.Text = "mspaint, krita.exe";
        // Any prompt the save raises is answered No, so no dialog blocks the run.
        w.AskOverride = _ => MessageBoxResult.No;
        Click(w.SaveButton);
        await Settle();
        // This reads the live service with no reload, so it shows whether saving applied the
        // values at once.
        bool applied = ScreenMemory.Seconds == 10 && svc.Hold.ExcludedApps.Contains("krita")
                       && svc.Hold.ExcludedApps.Contains("mspaint");
        // A fresh Load reads what was written to disk, which is separate from what the service
        // holds.
        var settings = AiSettings.Load();
        bool saved = settings.ScreenMemorySeconds == 10 && settings.HoldExcludedApps.Contains("krita");
        // The defaults are written back and reloaded so later checks don't run with 10-second
        // memory and excluded apps.
        settings.ScreenMemorySeconds = 5;
        settings.HoldExcludedApps = "";
        settings.Save();
        svc.ReloadSettings();
        // The save may already have closed the window, so it is closed only if still visible.
        if (w.IsVisible) w.Close();
        return (w.HoldCheck.IsChecked == true && mem.First() == 5 && mem.Last() == 60
                && tip.Contains("memory") && tip.Contains("Nothing is saved") && saved && applied,
            $"hold on={w.HoldCheck.IsChecked}, memory choices {string.Join("/", mem)} s, ⓘ says \"{Short(tip, 70)}\", saved={saved}, applied right away={applied}");
    }

    internal async Task<(bool ok, string info)> BugReport()
    {
        // The page holds an email line and a card number so the report's hiding of private details
        // can be checked by OCR.
        var page = new StackPanel { Background = Brushes.White };
        page.Children.Add(new TextBlock { Text = "Checkout", FontSize = 30, FontWeight = FontWeights.Bold,
            Margin = new Thickness(16, 12, 0, 6), Foreground = Brushes.Black });
        page.Children.Add(new TextBlock { Text = "Contact: jane.doe@example.com", FontSize = 24,
            Margin = new Thickness(16, 6, 0, 6), Foreground = Brushes.Black });
        page.Children.Add(new TextBlock { Text = "Card 4242 4242 4242 4242", FontSize = 24,
            Margin = new Thickness(16, 6, 0, 6), Foreground = Brushes.Black });
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 10, 0, 0) };
        row.Children.Add(new Button { Content = "Apply coupon", Width = 160, Height = 44, FontSize = 16 });
        row.Children.Add(new Button { Content = "Pay now", Width = 160, Height = 44, FontSize = 16,
            Margin = new Thickness(16, 0, 0, 0) });
        page.Children.Add(row);
        // The window is borderless, topmost and off the taskbar at 120,120, so the capture sees
        // only the page.
        var shop = new Window { Title = "Checkout – Test Shop", Left = 120, Top = 120,
            Width = 620, Height = 300, WindowStyle = WindowStyle.None, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, Topmost = true, Content = page };
        shop.Show();
        shop.Activate();
        // The wait lets the window render into screen memory before any click.
        await Task.Delay(700);
        // Each button is clicked at its centre with real mouse input: 120 ms before the press, 60
        // ms held, 500 ms after, so the recorded frames show the clicks.
        foreach (var btn in Descendants<Button>(page).ToList())
        {
            var p = btn.PointToScreen(new Point(btn.ActualWidth / 2, btn.ActualHeight / 2));
            MouseTo((int)p.X, (int)p.Y);
            await Task.Delay(120);
            LeftButton(true);
            await Task.Delay(60);
            LeftButton(false);
            await Task.Delay(500);
        }
        // Frame bounds are in screen pixels and the selection is relative to the virtual screen,
        // e.g. vs.X = -1920 and br.Left = 120 give x = 2040.
        var br = Native.FrameBounds(new System.Windows.Interop.WindowInteropHelper(shop).Handle);
        var vs = ScreenCapture.VirtualScreen;
        svc.SelectHook = (_, _, _) => new Selection(new Int32Rect(br.Left - vs.X, br.Top - vs.Y,
            br.Width, br.Height), null);
        // Returning "Bug" picks the bug-report action, and BugWindowHook keeps the window it would
        // open so it can be inspected below.
        svc.AllInOneHook = () => "Bug";
        BugReportWindow? openBugWindow = null;
        svc.BugWindowHook = w => openBugWindow = w;
        // The hold point is 30,30 inside the window's frame.
        await svc.HoldCaptureAsync(new System.Drawing.Point(br.Left + 30, br.Top + 30));
        svc.BugWindowHook = null;
        svc.SelectHook = null;
        shop.Close();
        var report = svc.LastBugReport;
        if (report == null || openBugWindow == null) return (false, "no report");
        int frames = 0;
        string? gifPath = report.ReplayPath;
        // The frames are counted only when the replay GIF exists, otherwise 0 fails the frames >=
        // 3 check.
        if (gifPath != null && File.Exists(gifPath))
            using (var gs = File.OpenRead(gifPath))
                frames = new GifBitmapDecoder(gs, BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad).Frames.Count;
        // OCR of the saved screenshot passes only if neither the email fragment nor the card
        // digits read back and report.Hidden names both kinds.
        var (shotText, _) = await Vision.LocalVision.OcrAsync(
            new System.Windows.Media.Imaging.BitmapImage(new Uri(report.ScreenshotPath)));
        bool hidden = !shotText.Contains("jane.doe") && !shotText.Contains("4242")
                      && report.Hidden.Contains("email") && report.Hidden.Contains("card");
        // The clicks are compared with the window's width and height, so they must be relative to
        // the captured area, and at least two are required.
        bool clicks = report.Clicks.Count >= 2
                      && report.Clicks.All(c => c.X >= 0 && c.Y >= 0 && c.X < br.Width && c.Y < br.Height);
        bool system = report.Details.Any(d => d.StartsWith("Windows")) &&
                      report.Details.Any(d => d.StartsWith("Solvivan "));
        // and the window you fill in
        openBugWindow.Show();
        await Settle();
        // The theme background is drawn first and the content second, so the saved PNG has no
        // transparent areas where the content draws nothing.
        var content = (FrameworkElement)openBugWindow.Content;
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)content.ActualWidth, (int)content.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Theme.Brush("Bg"), null,
                new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content), null,
                new Rect(0, 0, content.ActualWidth, content.ActualHeight));
        }
        bmp.Render(visual);
        // The picture is written to the run's directory for inspection.
        File.WriteAllBytes(Path.Combine(_dir, "bug-report-window.png"), ClipFile.EncodePng(bmp));
        openBugWindow.Close();
        return (frames >= 3 && clicks && hidden && system && openBugWindow.HiddenNote.Text.Contains("hid"),
            $"replay {frames} frames over {report.ReplaySeconds} s, clicks marked={report.Clicks.Count}, private details hidden={hidden} ({report.Hidden}), system details={system}, memory: {ScreenMemory.LastFramesInfo}"
            + (hidden ? "" : " | screenshot text: " + Short(shotText, 160)));
    }

    internal async Task<(bool ok, string info)> SendToTrackers()
    {
        // This is the report the last hold capture left.
        var r = svc.LastBugReport;
        using var mock = new MockTrackers();
        // keep is an untouched copy used to restore the tracker fields in finally, while s is
        // changed and saved.
        var keep = AiSettings.Load();
        var s = AiSettings.Load();
        s.JiraUrl = mock.Url + "/jira"; s.JiraEmail = "dev@example.com";
        // The secrets go through Protect, and stored passes only if the plain token text is absent
        // from the settings file.
        s.JiraToken = Secrets.Protect("jira-token"); s.JiraProject = "APP";
        s.LinearKey = Secrets.Protect("lin_api_test"); s.LinearTeam = "eng";
        s.GitHubToken = Secrets.Protect("github_pat_test"); s.GitHubRepo = "owner/app";
        s.SlackBotToken = Secrets.Protect("xoxb-test"); s.SlackChannel = "C0123";
        s.Save();
        // These static endpoints point at the mock until finally resets them to the public ones.
        BugTrackers.LinearApi = mock.Url + "/linear/graphql";
        BugTrackers.GitHubApi = mock.Url + "/github";
        BugTrackers.SlackApi = mock.Url + "/slack";
        // the tokens are stored encrypted, not as written
        bool stored = !File.ReadAllText(AppPaths.SettingsPath).Contains("jira-token");
        try
        {
            // Jira work item, screenshot attached through the token endpoint, replay too
            var win = new BugReportWindow(r);
            win.Happened.Text = "Pay now does nothing after applying a coupon.";
            win.Destination.SelectedItem =
                win.Destination.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == "Jira");
            await win.SendAsync();
            var jira = mock.To("/jira");
            bool jiraOk = win.Result?.Link?.EndsWith("/browse/APP-42") == true
                          && jira.Count == 3 && jira[0].Auth.StartsWith("Basic ")
                          && jira[0].Body.Contains("\"key\":\"APP\"")
                          && jira[0].Body.Contains("Pay now does nothing")
                          && jira.Skip(1).All(h => h.Headers.GetValueOrDefault("X-Atlassian-Token") == "no-check"
                                                   && h.ContentType.StartsWith("multipart"));
            // Linear: team, upload URLs, PUT to storage, issue with assetUrl
            var ln = await BugTrackers.SendAsync(r, "Linear");
            var lin = mock.To("/linear");
            bool linearOk = ln.Link?.EndsWith("ENG-7") == true
                            && lin.Count(h => h.Path.StartsWith("/linear-upload/") && h.Method == "PUT") == 2
                            && mock.To("/linear/graphql").Last().Body.Contains("uploads.linear.app/replay.gif")
                            && lin[0].Auth == "lin_api_test";
            // GitHub: an issue labelled bug
            var gh = await BugTrackers.SendAsync(r, "GitHub");
            var gt = mock.To("/github");
            bool ghOk = gh.Link?.EndsWith("/issues/12") == true && gt.Count == 1
                        && gt[0].Auth == "Bearer github_pat_test"
                        && gt[0].Body.Contains("\"bug\"");
            // Slack: three-step upload, completed into the channel
            await BugTrackers.SendAsync(r, "Slack");
            var sl = mock.To("/slack");
            bool slackOk = sl.Count(h => h.Path == "/slack/files.getUploadURLExternal") == 2
                           && mock.To("/slack-upload/").Count == 2
                           && sl.Last().Path == "/slack/files.completeUploadExternal"
                           && sl.Last().Body.Contains("\"channel_id\":\"C0123\"")
                           && sl[0].Auth == "Bearer xoxb-test";
            // Copy puts markdown on the clipboard
            await BugTrackers.SendAsync(r, "Copy");
            bool copyOk = System.Windows.Clipboard.ContainsText()
                          && System.Windows.Clipboard.GetText().Contains("### What happened")
                          && System.Windows.Clipboard.GetText().Contains("Pay now does nothing");
            bool ok = stored && jiraOk && linearOk && ghOk && slackOk && copyOk;
            return (ok, $"tokens encrypted={stored}, Jira={jiraOk} ({win.Result?.Link}), " +
                        $"Linear={linearOk}, GitHub={ghOk}, Slack={slackOk}, copy={copyOk}");
        }
        finally
        {
            BugTrackers.LinearApi = "https://api.linear.app/graphql";
            BugTrackers.GitHubApi = "https://api.github.com";
            BugTrackers.SlackApi = "https://slack.com/api";
            s = AiSettings.Load();
            s.JiraUrl = keep.JiraUrl; s.JiraEmail = keep.JiraEmail; s.JiraToken = keep.JiraToken;
            s.JiraProject = keep.JiraProject; s.LinearKey = keep.LinearKey;
            s.LinearTeam = keep.LinearTeam; s.GitHubToken = keep.GitHubToken;
            s.GitHubRepo = keep.GitHubRepo; s.SlackBotToken = keep.SlackBotToken;
            s.SlackChannel = keep.SlackChannel; s.BugDestination = keep.BugDestination;
            s.Save();
        }
    }

    /// <summary>
    /// The empty query is capped at 500 results, so a path outside the first 500 is reported as not
    /// remembered, and null is never remembered.
    /// </summary>
    internal bool Remembered(string? path) => path != null && library.Search("", 500)
        .Any(g => g.Path == path);

    /// <summary>
    /// The last record card counts only while it is visible and laid out with a nonzero width.
    /// </summary>
    internal RecordCard? NewRecord() => svc.LastRecordCard is { } c && c.IsVisible && c.ActualWidth > 0 ? c : null;
}
}
