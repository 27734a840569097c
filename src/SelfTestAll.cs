using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Clip.Capture;
using Clip.Editor;
using Clip.Recording;
using Clip.Setup;
using Clip.Ui;
using Screen = System.Windows.Forms.Screen;

namespace Clip;

/// <summary>
/// Self-test that drives the app's windows for real: it clicks controls through their
/// automation peers, raises key presses and menu clicks, and writes a PASS or FAIL line
/// naming each check.
/// </summary>
public static partial class SelfTestAll
{
    static async Task Section(string name)
    {
        Log.AppendLine($"--- {name} ---");
        await Task.Yield();
    }

    /// <summary>
    /// The log file is rewritten after every check, so a run that hangs or crashes still leaves
    /// every line written so far on disk.
    /// </summary>
    static void Check(string name, Func<(bool ok, string got)> test)
    {
        // An optional filter, '|'-separated, limits the run to checks whose names contain one of its parts.
        string filter = Environment.GetEnvironmentVariable("CLIP_TEST_FILTER") ?? "";
        // With the filter set, a skipped check neither counts toward the total nor writes a line.
        if (filter.Length > 0 && !filter.Split('|').Any(o => name.Contains(o, StringComparison.OrdinalIgnoreCase)))
            return;
        _total++;
        try
        {
            var (ok, got) = test();
            if (ok) _pass++;
            Log.AppendLine($"{(ok ? "PASS" : "FAIL")} {name}: {got}");
        }
        catch (Exception e) { Log.AppendLine($"FAIL {name}: {e.GetType().Name}: {e.Message}"); }
        File.WriteAllText(Path.Combine(_dir, "all-selftest.txt"), Log.ToString());
    }

    /// <summary>
    /// Fail counts toward the total without running anything, for checks that cannot even be set
    /// up.
    /// </summary>
    static void Fail(string name, string why) { _total++; Log.AppendLine($"FAIL {name}: {why}"); }

    /// <summary>
    /// Every window we create must end up fully on screen, because its callers do
    /// `new Window(...).Show()` and move on - nobody checks.
    ///
    /// Call right after Show(). `name` is shown on the FAIL line.
    /// </summary>
    static void CheckFit(Window w, string name) =>
        Check(name + " window fits the screen (title bar reachable, can move/close)",
            () => Fits(w));

    /// <summary>The WHOLE frame is on one monitor's work area. A borderless window passes only
    /// when it is the capture overlay or the account window.</summary>
    static (bool, string) Fits(Window w)
    {
        if (w == null) return (false, "no window");
        nint h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        if (h == nint.Zero) return (false, "no HWND");
        var f = Capture.Native.FrameBounds(h);
        // WorkingArea is the monitor minus taskbar and appbars, so a window under the taskbar
        // counts as off-screen.
        var wa = Screen.FromHandle(h).WorkingArea;   // excludes the taskbar AND any appbar
        // The one-pixel slack on each edge lets a frame that rounds just past the work area still
        // fit.
        bool ok = f.Top >= wa.Top - 1 && f.Bottom <= wa.Bottom + 1
                  && f.Left >= wa.Left - 1 && f.Right <= wa.Right + 1
                  && (w.WindowStyle != WindowStyle.None || w is CaptureWindow or Setup.AccountWindow);
        return (ok, $"frame {f.Left},{f.Top} {f.Width}x{f.Height} in work area {wa.Left},{wa.Top} {wa.Width}x{wa.Height} → {(ok ? "fits" : "OFF-SCREEN")}");
    }

    /// <summary>True when the whole window rectangle is on one monitor's work area.</summary>
    static bool OnScreen(Window w)
    {
        nint h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        var f = Capture.Native.FrameBounds(h);
        var wa = Screen.FromHandle(h).WorkingArea;
        return f.Top >= wa.Top - 1 && f.Bottom <= wa.Bottom + 1 && f.Left >= wa.Left - 1 && f.Right <= wa.Right + 1;
    }

    /// <summary>Whether a window can take input right now: it is enabled and no visible modal
    /// window that it owns is open.</summary>
    static bool IsEnabledForInput(Window w)
    {
        if (!w.IsEnabled) return false;
        // A window counts as blocked only when a visible modal window it owns directly is open; a
        // modal dialog owned by some other window is ignored.
        foreach (Window o in System.Windows.Application.Current.Windows)
            if (!ReferenceEquals(o, w) && o.IsVisible && ReferenceEquals(o.Owner, w) && IsModal(o))
                return false;
        return true;
    }

    /// <summary>Whether the window was opened with ShowDialog, read from WPF's private flag.</summary>
    static bool IsModal(Window w) =>
        (bool)typeof(Window).GetField("_showingAsDialog",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(w)!;

    /// <summary>Every Trigger and every MultiTrigger that watches IsMouseOver, in a style and its
    /// base chain. A template also keeps its triggers on the template itself.</summary>
    static void FindHover(Style st, string key, List<string> hits)
    {
        foreach (var t in st.Triggers.OfType<Trigger>())
            if (t.Property == UIElement.IsMouseOverProperty) hits.Add(key + " style");
        foreach (var t in st.Triggers.OfType<MultiTrigger>())
            if (t.Conditions.Any(c => c.Property == UIElement.IsMouseOverProperty)) hits.Add(key + " style (multi)");
        foreach (Setter s in st.Setters.OfType<Setter>())
            if (s.Value is ControlTemplate tpl)
            {
                foreach (var t in tpl.Triggers.OfType<Trigger>())
                    if (t.Property == UIElement.IsMouseOverProperty) hits.Add(key + " template");
                foreach (var t in tpl.Triggers.OfType<MultiTrigger>())
                    if (t.Conditions.Any(c => c.Property == UIElement.IsMouseOverProperty)) hits.Add(key + " template (multi)");
            }
        // Base styles are walked recursively, and each level adds "←base" to the key so a hit
        // shows how deep it was found.
        if (st.BasedOn != null) FindHover(st.BasedOn, key + "←base", hits);
    }

    static Window Show(Window w) { w.Show(); return w; }

    /// <summary>
    /// Walks a window and reports every control a keyboard or a screen reader cannot use.
    /// Returned as a list so a clean window is a visible statement rather than silence.
    /// </summary>
    internal static List<string> Accessibility(Window w)
    {
        var hits = new List<string>();
        foreach (var c in Descendants<Control>(w))
        {
            // Controls narrower or shorter than 2 pixels are treated as collapsed and skipped.
            if (!c.IsVisible || c.ActualWidth < 2 || c.ActualHeight < 2) continue;
            bool interactive = c is System.Windows.Controls.Primitives.ButtonBase or ComboBox or TextBox
                or PasswordBox or Slider or ListBox;
            if (!interactive ||
                // The parts inside a ScrollBar, ComboBox or Slider template (arrows, track, thumb)
                // belong to that control and have nothing of their own to name.
                c is ScrollBar ||
                c.TemplatedParent is ScrollBar or ComboBox or Slider ||
                (c.TemplatedParent is Control cp && cp.TemplatedParent is ScrollBar) ||
                c is RepeatButton ||
                c.TemplatedParent is Thumb) continue;
            // A screen reader asks the automation peer, so its name is the real answer.
            string name = "";
            try {
                // Some peers throw while building a name; that counts as no name and is reported.
                var peer = UIElementAutomationPeer.CreatePeerForElement(c);
                name = peer?.GetName() ?? "";
            } catch { }
            string label = c.GetType().Name + (c is ContentControl { Content: string cs } ? " \"" + cs + "\""
                : c is ContentControl { ToolTip: string tip } ? " (tip \"" + tip + "\")" : "");
            if (string.IsNullOrWhiteSpace(name)) hits.Add("no name: " + label);
            else
            {
                var nameText = name.Trim();
                // A name that is a single symbol, such as "×", still says nothing to a screen
                // reader.
                if (nameText.Length == 1 && !char.IsLetterOrDigit(nameText[0]))
                    hits.Add($"only a symbol \"{name}\": {label}");
            }
            // An enabled control that cannot take focus, or that the Tab order skips, is
            // unreachable by keyboard.
            if (c.IsEnabled && (!c.Focusable || !c.IsTabStop) && c is not ListBox
                and not ComboBox { IsEditable: true })
                hits.Add($"not reachable with Tab: {label} \"{name}\"");
        }
        // A control template can yield the same line more than once, so the list is deduplicated.
        return hits.Distinct().ToList();
    }

    /// <summary>
    /// Text that is invisible, or close enough to it that nobody should be asked to read it.
    ///
    /// The background is the nearest opaque paint UNDER the text, walking up - a panel tint,
    /// then the window's own surface. A gradient or an image behind the text means the
    /// measurement cannot be made, and the text is skipped rather than judged against a guess.
    /// </summary>
    static List<string> Contrast(Window w)
    {
        var hits = new List<string>();
        foreach (var tb in Descendants<TextBlock>(w))
        {
            if (!tb.IsVisible || tb.ActualWidth < 1 || string.IsNullOrWhiteSpace(tb.Text)
                || tb.Opacity < 0.3) continue;
            if (tb.Foreground is not SolidColorBrush fg) continue;
            var bg = BackgroundOf(tb, w);
            if (bg == null) continue;
            // The text colour is blended onto the background first, so translucent text is
            // measured as it actually appears.
            double r = Ratio(Blend(fg.Color, bg.Value), bg.Value);
            // The bar is 2.5:1; for example, black on white gives (1.0 + 0.05) / (0 + 0.05) =
            // 21:1.
            if (r < 2.5) hits.Add($"\"{Short(tb.Text, 30)}\" {fg.Color}/{bg} = {r:0.0}:1");
        }
        return hits;
    }

    /// <summary>The solid colour behind an element: translucent layers are blended down onto the
    /// first opaque one, or onto the window's background (white if it has none). Null when a
    /// non-solid brush is in the way.</summary>
    static Color? BackgroundOf(DependencyObject d, Window w)
    {
        var layers = new List<Color>();
        for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
        {
            // Only Border and Panel backgrounds are read; other elements add no layer.
            Brush? brush = p is Border b ? b.Background : p is Panel panel ? panel.Background : null;
            if (brush is SolidColorBrush s && s.Color.A > 0 && s.Opacity > 0)
            {
                layers.Add(s.Color);
                // An opaque layer hides everything above it, so the walk stops there.
                if (s.Color.A == 255) break;
                continue;
            }
            // A gradient or image brush means there is no single colour to measure against.
            if (brush != null && brush is not SolidColorBrush) return null;
        }
        // When no opaque layer was found, the window's background, or white, is added as the
        // bottom layer.
        if (layers.Count == 0 || layers[^1].A < 255)
            layers.Add((w.Background as SolidColorBrush)?.Color ?? Colors.White);
        var result = layers[^1];
        // Layers are blended from the bottom up, so layers[0], the one nearest the text, is
        // painted last.
        for (int i = layers.Count - 2; i >= 0; i--)
            result = Blend(layers[i], result);
        return result;
    }

    /// <summary>Paints <paramref name="fg"/> over <paramref name="bg"/> using fg's alpha.</summary>
    static Color Blend(Color fg, Color bg)
    {
        // Each channel is truncated to a byte; for example, 50% black over white gives 127, not
        // 128.
        double a = fg.A / 255.0;
        return Color.FromRgb((byte)(fg.R * a + bg.R * (1 - a)),
                             (byte)(fg.G * a + bg.G * (1 - a)),
                             (byte)(fg.B * a + bg.B * (1 - a)));
    }

    /// <summary>The WCAG contrast ratio of two colours.</summary>
    static double Ratio(Color a, Color b)
    {
        double L(Color c) => 0.2126 * ch(c.R) + 0.7152 * ch(c.G) + 0.0722 * ch(c.B);
        double ch(byte v)
        {
            double f = v / 255.0;
            // This is the sRGB-to-linear step, with 0.03928 as the threshold.
            return f <= 0.03928 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4);
        }
        double la = L(a), lb = L(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Whether a file starts with the signature bytes of the given format.</summary>
    static bool Magic(string path, string ext)
    {
        // A file shorter than two bytes makes the index below throw; inside Check, that is logged
        // as a FAIL.
        var b = File.ReadAllBytes(path).Take(4).ToArray();
        return ext switch
        {
            "png" => b[0] == 137 && b[1] == 80,
            "jpg" => b[0] == 255 && b[1] == 216,
            "pdf" => b[0] == 37 && b[1] == 80,
            "gif" => b[0] == 71 && b[1] == 73,
            "tif" => (b[0] == 73 && b[1] == 73) || (b[0] == 77 && b[1] == 77),
            _ => false,
        };
    }

    /// <summary>Lets the dispatcher drain to idle a few times, then waits a little more.</summary>
    static async Task Settle()
    {
        for (int i = 0; i < 3; i++)
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(120);
    }

    /// <summary>Polls <paramref name="probe"/> every 100 ms until it returns something or the
    /// time runs out; then asks once more.</summary>
    static async Task<T?> Until<T>(Func<T?> probe, int ms = 5000) where T : class
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            var found = probe();
            if (found != null) return found;
            await Task.Delay(100);
        }
        // The probe is asked once more after the deadline, so a result that arrives during the
        // last delay is not missed.
        return probe();
    }

    static async Task<EditorWindow?> NewestEditor(int ms = 5000)
    {
        var ed = await Until<EditorWindow>(
            () => System.Windows.Application.Current.Windows.OfType<EditorWindow>().LastOrDefault(w => w.IsVisible), ms);
        if (ed != null) await Settle();
        return ed;
    }

    static void Close(EditorWindow? ed)
    {
        if (ed == null) return;
        // The editor is marked clean first, so closing it does not stop on an unsaved-changes
        // prompt.
        ed.MarkClean();
        ed.Close();
    }

    static bool Close(Window w) { w.Close(); return true; }

    static bool Hide(Window w) { w.Hide(); return true; }

    static void MenuClick(ContextMenu menu, string startsWith)
    {
        menu.Items.OfType<MenuItem>()
            .First(m => (m.Header as string ?? TextOf((DependencyObject)m.Header)).Contains(startsWith))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // A Background-priority Invoke runs the work the click queued at higher priority before
        // returning.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    static async Task<bool> CancelRecorder(CaptureService svc)
    {
        var bar = await Until<RecorderBar>(() =>
        {
            var r = svc.CurrentRecorder;
            return r == null || !r.IsVisible ? null : r;
        }, 5000);
        if (bar == null) return false;
        // This throws if the bar has no Cancel button.
        Click(FindButton(bar, "Cancel")!);
        await Settle();
        return true;
    }

    /// <summary>Clicks through the button's automation peer, as a screen reader would.</summary>
    static void Click(Button b)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(b).GetPattern(PatternInterface.Invoke)).Invoke();
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    static void Press(Window w, Key k) =>
        w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, k)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        });

    /// <summary>Raises a key-down on an element. Ctrl is held down for real (VK_CONTROL) so that
    /// code reading the keyboard's modifier state sees it.</summary>
    static void RaiseKey(UIElement e, Key k, ModifierKeys mods = ModifierKeys.None)
    {
        // Virtual key 17 is VK_CONTROL; flag 0 presses the key and flag 2 (KEYEVENTF_KEYUP)
        // releases it.
        if (mods.HasFlag(ModifierKeys.Control)) keybd_event(17, 0, 0, 0);
        try
        {
            if (mods != ModifierKeys.None)
                Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Input);
            e.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(e), 0, k)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            });
        }
        finally
        {
            // The key is released in finally, so a throwing handler cannot leave Ctrl held down
            // for later checks.
            if (mods.HasFlag(ModifierKeys.Control)) keybd_event(17, 0, KEYEVENTF_KEYUP, 0);
        }
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    /// <summary>A pointer drag from a to b in five steps.</summary>
    static void Drag(AnnotationSurface s, Point a, Point b)
    {
        s.PointerDown(a);
        for (int i = 1; i <= 5; i++)
            s.PointerMove(new Point(a.X + (b.X - a.X) * i / 5, a.Y + (b.Y - a.Y) * i / 5));
        s.PointerUp();
    }

    static RadioButton Radio(EditorWindow ed, string tag) =>
        ed.Tools.Children.OfType<RadioButton>().First(r => (string)r.Tag == tag);

    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var d in Descendants<T>(child)) yield return d;
        }
    }

    static string TextOf(DependencyObject d) =>
        string.Join(" ", Descendants<TextBlock>(d).Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>A button by its text; failing that, by an automation name equal to the text
    /// without its leading symbols.</summary>
    static Button? FindButton(DependencyObject root, string text) =>
        Descendants<Button>(root).FirstOrDefault(b => b.Content as string == text
            || (b.Content is not string && TextOf(b).Trim() == text))
        ?? Descendants<Button>(root).FirstOrDefault(b =>
        {
            string n = AutomationProperties.GetName(b);
            // "✂ Crop", for example, is matched against the automation name "Crop".
            return !string.IsNullOrEmpty(n) && (n == text || n == new string(text.SkipWhile(ch => !char.IsLetter(ch)).ToArray()).Trim());
        });

    static Button? FindButtonByTooltip(DependencyObject root, string tip) =>
        Descendants<Button>(root).FirstOrDefault(b => b.ToolTip as string == tip);

    static Button? FindButtonByIcon(DependencyObject root, string icon) =>
        Descendants<Button>(root).FirstOrDefault(b => Ui.Icon.GetName(b) == icon);

    /// <summary>The button whose Click is wired to the window's method named <paramref name="handler"/>.</summary>
    static Button? FindButtonByHandler(Window w, string handler, DependencyObject? within = null)
    {
        // Only non-public instance handlers are found; for any other handler target is null and no
        // button matches.
        var target = w.GetType().GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // Registered routed handlers are read through UIElement's non-public store by reflection.
        var storeProperty = typeof(UIElement).GetProperty("EventHandlersStore",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        foreach (var b in Descendants<Button>(within ?? w))
        {
            object? store = storeProperty.GetValue(b);
            if (store == null) continue;
            var handlers = (RoutedEventHandlerInfo[]?)store.GetType().GetMethod("GetRoutedEventHandlers")!
                .Invoke(store, new object[] { ButtonBase.ClickEvent });
            if (handlers != null && handlers.Any(i => i.Handler.Method == target))
                return b;
        }
        return null;
    }

    static Hyperlink? FindHyperlink(Window w) =>
        Descendants<TextBlock>(w).SelectMany(t => t.Inlines.OfType<Hyperlink>()).FirstOrDefault();

    /// <summary>Stands in for the meeting's audio mixers and ends the meeting bar at once,
    /// remembering which bar was shown.</summary>
    static void ArmMeetingStandIns(CaptureService svc)
    {
        MeetingRecorder.MixersHook = () => (Mixer(), Mixer(), Mixer());
        _seenMeetingBar = null;
        svc.MeetingBarHook = b =>
        {
            _seenMeetingBar = b;
            // TrySetResult(false) ends the bar at once, without waiting for user input.
            b.Done.TrySetResult(false);
        };
    }

    static async Task<bool> CancelMeeting(CaptureService svc)
    {
        try
        {
            // Waits up to 5 s until a bar has been seen and the meeting is no longer running.
            await Until<string>(() => _seenMeetingBar == null || svc.MeetingRunning ? null : "done", 5000);
        }
        finally
        {
            svc.MeetingBarHook = null;
            MeetingRecorder.MixersHook = null;
        }
        return _seenMeetingBar != null && !svc.MeetingRunning;
    }

    /// <summary>Every tray menu item that has no submenu, submenus flattened.</summary>
    static List<System.Windows.Forms.ToolStripMenuItem> TrayLeaves(System.Windows.Forms.ToolStrip menu) =>
        menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>()
            .SelectMany(i => i.DropDownItems.Count > 0
                ? TrayLeaves(i.DropDown)
                : new List<System.Windows.Forms.ToolStripMenuItem> { i })
            .ToList();
}
