/*
 * Runs self-test checks on the library window and the settings window and reports a pass flag with
 * a comma-joined list of notes. CheckLibraryWindow first activates the library window. It then
 * measures the search box, buttons and list rows in window coordinates using the ElementEdges
 * extensions. After that it drives the View menu, sorting, selection and New capture in turn,
 * recording each result through a local Line helper. RunSettings shows a settings window aimed at
 * a mock AI endpoint, tests a key there and then against an unreachable address, and judges both
 * tests by the result text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Clip;

/// <summary>
/// Walks the library window and the settings window, one check per line.
/// Any failed check fails the run.
/// </summary>
public static partial class SelfTestAll
{
    public async static System.Threading.Tasks.Task<(bool ok, string what)> CheckLibraryWindow(
        LibraryWindow lib)
    {
        var notes = new List<string>();
        var ok = true;
        // A failed check clears ok, and no later pass sets it back, so one failure fails the run;
        // every check also appends its own note.
        void Line(string name, bool pass)
        { if (!pass) ok = false; notes.Add(name + (pass ? " ok" : " FAILED")); }
        lib.Activate();
        // Activation and a short pause happen before the first check, which reads keyboard focus
        // and expects the caret at the end of the search text.
        await Settle();
        await System.Threading.Tasks.Task.Delay(150);

        // ---------- 1: library ----------
        Line("typing goes straight to search (the box has the keyboard on opening)",
            lib.SearchBox.IsKeyboardFocused && lib.SearchBox.CaretIndex == lib.SearchBox.Text.Length);
        Snap(lib, "library-search-ready.png");
        var newBtn = FindButton(lib, "New capture");
        var viewBtn = FindButton(lib, "View");
        // Layout is measured on the search box's grandparent, the visible framed box, rather than
        // on the text box itself.
        var searchBoxParent = (FrameworkElement)lib.SearchBox.Parent;
        Line("one centre line",
            Math.Abs(newBtn.Top() - viewBtn.Top()) < 1 &&
            Math.Abs(viewBtn.Top() - ((FrameworkElement)searchBoxParent.Parent).Top()) < 1.5);
        // The width must reach the smaller of 640 and the gap to View less 12, with 1 px slack: a
        // frame at 100 and View at 900 gives min(640, 788), so the width must be at least 639.
        Line($"search box {((FrameworkElement)searchBoxParent.Parent).ActualWidth:0} px wide",
            ((FrameworkElement)searchBoxParent.Parent).ActualWidth >= Math.Min(640, viewBtn.Left() - ((FrameworkElement)searchBoxParent.Parent).Left() - 12) - 1);
        Line("30 px",
            Math.Abs(newBtn.ActualHeight - 30) < 0.5 &&
            Math.Abs(viewBtn.ActualHeight - 30) < 0.5 &&
            Math.Abs(((FrameworkElement)searchBoxParent.Parent).ActualHeight - 30) < 0.5);
        await System.Threading.Tasks.Task.Delay(300);
        var rows = Descendants<ListBoxItem>(lib.Items).Where(t => t.IsVisible).ToList();
        // With no visible rows both edges fall back to 0, and the rows.Count > 3 condition below
        // then fails the check.
        var left = rows.Count > 0 ? rows.Min(t => t.Left()) : 0;
        var right = rows.Count > 0 ? rows.Max(t => t.Right()) : 0;
        var edges = new List<string>();
        var first = rows.FirstOrDefault();
        // The ancestors from the first row up to the list are gathered with their left edges. They
        // are noted only when rows start more than 2 px right of the search frame, to show which
        // layer adds the indent.
        if (first is not null)
            for (var p = (DependencyObject)first; p is not null && p != lib.Items; p = VisualTreeHelper.GetParent(p))
                if (p is FrameworkElement f2) edges.Add($"{f2.GetType().Name}@{f2.Left():0}");
        if (left - ((FrameworkElement)searchBoxParent.Parent).Left() > 2)
            notes.Add("layers: " + string.Join(" < ", edges)
                + $" | list@{lib.Items.Left():0} search@{((FrameworkElement)searchBoxParent.Parent).Left():0}");
        Line($"grid edges match the top row (left {left - ((FrameworkElement)searchBoxParent.Parent).Left():0}, right {right - newBtn.Right():0})",
            rows.Count > 3 && Math.Abs(left - ((FrameworkElement)searchBoxParent.Parent).Left()) < 2 && Math.Abs(right - newBtn.Right()) < 2);

        // ---------- 2/3: view menu, sort ----------
        Click(viewBtn);
        await Settle();
        var viewMenu = lib.ViewMenu;
        var sortHeaders = viewMenu?.Items.OfType<System.Windows.Controls.MenuItem>().Select(m => m.Header as string).ToList()
            ?? [];
        lib.ViewMenu.IsOpen = false;
        Line("View has sort and size", sortHeaders.Contains("Newest first")
            && sortHeaders.Contains("By app") && sortHeaders.Contains("Large"));
        // Groups are read while sorted by app, and the sort returns to newest before judging so
        // later steps see the usual order.
        lib.Sort = "app";
        await Settle();
        var groups = (lib.Items.Items.Groups?.OfType<CollectionViewGroup>().Select(g => g.Name as string).ToList()) ?? [];
        lib.Sort = "newest";
        await Settle();
        Line("By app groups by app", groups.Count > 1 && !groups.Contains("Today"));

        // ---------- 4: a selection opens the info panel ----------
        lib.Items.SelectedIndex = 0;
        await Settle();
        var infoOpen = lib.InfoPanel.Visibility == Visibility.Visible && lib.InfoItem is not null;
        Snap(lib, "all-LibraryWindow-info.png");
        lib.Items.UnselectAll();
        await Settle();
        Line("Info opens for one and closes for none",
             infoOpen && lib.InfoPanel.Visibility != Visibility.Visible);

        // ---------- 5: New capture puts the bar on the desktop ----------
        foreach (var w in System.Windows.Application.Current.Windows.OfType<CaptureWindow>().ToList()) w.Hide();
        Click(newBtn);
        await Settle();
        Line("New capture → capture bar", System.Windows.Application.Current.Windows
            .OfType<CaptureWindow>().Any(w => w.IsVisible));
        return (ok, string.Join(", ", notes));
    }

    /// <summary>The settings window's AI key test: a working endpoint saves,
    /// an unreachable one explains that saving is still possible.</summary>
    internal async static System.Threading.Tasks.Task<(bool ok, string what)> RunSettings(
        CaptureService svc, SelfTestIntegration.MockAi mockAi)
    {
        var window = new SettingsWindow(null, svc) { ShowActivated = false,
            TestBaseUrl = mockAi.BaseUrl };
        window.Show();
        await Settle();
        string? asked = null;
        // The prompt is answered Yes and its text recorded; the final pass needs at least one
        // prompt to have been asked.
        window.AskOverride = s => { asked = s; return MessageBoxResult.Yes; };
        window.AiProvider.SelectedIndex = 0;
        window.AiKey.Password = "k";
        window.AiModel.Text = "mock-tested";
        Click(window.TestButton);
        await Until<object>(() => window.TestResult.Text.Contains("Saved") ? window.TestResult.Text : null, 15000);
        var saved = window.TestResult.Text.Contains("Saved");
        // Saving is confirmed by reloading the stored settings, not just by the message.
        var stored = Clip.Ai.AiSettings.Load().CustomModel == "mock-tested";
        // Port 1 on loopback serves as the unreachable endpoint and gets the longer wait.
        window.TestBaseUrl = "http://127.0.0.1:1/v1";
        Click(window.TestButton);
        await Until<object>(() => window.TestResult.Text.Contains("You can still Save") ? window.TestResult.Text : null, 30000);
        var explained = window.TestResult.Text.Contains("You can still Save");
        // The mock URL is restored, and later prompts are answered No, before closing.
        window.TestBaseUrl = mockAi.BaseUrl;
        window.AskOverride = _ => MessageBoxResult.No;
        window.Close();
        var pass = saved & stored & explained && asked is not null;
        return (pass, $"success: \"{Short(saved ? "saved" : window.TestResult.Text, 120)}\", failure explained={explained}");
    }
}

/// <summary>Where an element's edges lie in its window, so the checks can line controls up.</summary>
static class ElementEdges
{
    /// <summary>
    /// Points are translated into the owning window, or into the element itself when it has none.
    /// Right uses x = ActualWidth, so an element with Left 100 and width 30 gives 130.
    /// </summary>
    static Point InWindow(FrameworkElement e, double x) => e.TranslatePoint(new Point(x, 0), Window.GetWindow(e) ?? e);
    public static double Top(this FrameworkElement e) => InWindow(e, 0).Y;
    public static double Left(this FrameworkElement e) => InWindow(e, 0).X;
    public static double Right(this FrameworkElement e) => InWindow(e, e.ActualWidth).X;
}
