using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Clip.Ui;

// Narration basics, applied instead of hand-writing AutomationProperties on
// every control. Narrator (and ProbeUIA) read the UIA Name: this puts one in
// for controls that arrived without, using the name already on the control,
// then a tooltip, then the label painted next to it, then a hint text.
public static class A11y
{
    /// <summary>
    /// Weak keys keep at most one timer per window without holding a closed window alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, DispatcherTimer> Timers = new();

    public static void Install()
    {
        // A class handler fires for every Window the app creates, so no window needs to opt in.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Watch((Window)s)));
    }

    static void Watch(Window w)
    {
        Fill(w);
        // Loaded can fire again for the same window; the table check stops a second timer and
        // duplicate LayoutUpdated handlers.
        if (Timers.TryGetValue(w, out _)) return;
        // A burst of layout changes costs little: the name is already set after
        // the first pass, so every later one stops inside Name.
        var t = new DispatcherTimer(DispatcherPriority.Background, w.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(400) };
        // One-shot: stopping first means a burst of layout changes in 400 ms triggers a single
        // refill.
        t.Tick += (_, _) => { t.Stop(); Fill(w); };
        Timers.Add(w, t);
        w.LayoutUpdated += (_, _) => { if (!t.IsEnabled) t.Start(); };
        w.Closed += (_, _) => t.Stop();
    }

    public static void Fill(DependencyObject root)
    {
        // An explicit stack avoids recursion depth limits on deep visual trees.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            if (n is ButtonBase or ComboBox or TextBox or PasswordBox or Slider or ListBox)
                Name((Control)n);
            // VisualTreeHelper only accepts Visual or Visual3D; any other node is treated as a
            // leaf.
            var count = n is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(n) : 0;
            for (int i = 0; i < count; i++) stack.Push(VisualTreeHelper.GetChild(n, i));
        }
    }

    public static void Name(Control c)
    {
        // An explicit name always wins, including one set by an earlier pass, so repeated fills
        // are cheap.
        if (!string.IsNullOrWhiteSpace(AutomationProperties.GetName(c))) return;
        // What the control reports about itself counts. WPF answers for the ones
        // with intrinsic content: the ComboBox chosen item, the label on a
        // CheckBox. A name that is only a glyph is not a name, so those fall
        // through to the painted label instead of announcing "chevron".
        string auto = "";
        // Peer creation can throw for some controls; a failure is treated as no reported name.
        try { auto = UIElementAutomationPeer.CreatePeerForElement(c)?.GetName() ?? ""; } catch { }
        // For example "›" or "✕" counts as a glyph, while "OK" or "A" does not.
        bool glyphOnly = auto.Trim() is { Length: > 0 and <= 2 } g && !g.Any(char.IsLetterOrDigit);
        if (auto.Trim().Length > 0 && !glyphOnly) return;
        var say = Tip(c) ?? LabelBefore(c) ?? Placeholder(c);
        if (!string.IsNullOrWhiteSpace(say))
            AutomationProperties.SetName(c, Clean(say));
    }

    static string? Tip(Control c) => c.ToolTip switch
    {
        string s => s,
        ToolTip { Content: string s } => s,
        ToolTip { Content: TextBlock tb } => tb.Text,
        TextBlock tb => tb.Text,
        _ => null,
    };

    // UIA names the chevron when nothing here does. A label painted just before a
    // control labels it; walk up a few levels to find the panel holding it.
    static string? LabelBefore(FrameworkElement c)
    {
        DependencyObject node = c;
        for (int up = 0; up < 3; up++)
        {
            // Checks the visual parent first, then the logical one, since content may be hosted
            // outside the visual panel.
            var p = VisualTreeHelper.GetParent(node) as Panel ?? LogicalTreeHelper.GetParent(node) as Panel;
            if (p is null)
            {
                node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
                if (node is null) return null;
                continue;
            }
            // IndexOf returns -1 when node is not a direct child, leaving the inner loop empty.
            int at = p.Children.IndexOf((UIElement)node);
            // Looks back at most two siblings, so a label further away is not claimed.
            for (int i = at - 1; i >= 0 && i >= at - 2; i--)
            {
                // A one-character or letterless TextBlock is skipped, as it is likely a glyph.
                if (p.Children[i] is TextBlock tb && tb.Text is { Length: > 1 } t
                    && t.Any(char.IsLetter)) return t;
                if (p.Children[i] is Label { Content: string label }) return label;
                if (p.Children[i] is Control) break; // the label belongs to that control
            }
            node = p;
        }
        return null;
    }

    // A TextBox may carry its label as hint text: a TextBlock beside it that
    // does not take the mouse. Hint text is drawn rather than stored, so UIA
    // cannot see it.
    static string? Placeholder(Control c)
    {
        if (c is not TextBox) return null;
        if (VisualTreeHelper.GetParent(c) is Panel p)
            foreach (var ch in p.Children.OfType<TextBlock>().Where(ch => !ch.IsHitTestVisible))
                if (ch.Text is { Length: > 1 } t) return t;
        return null;
    }

    // A name read aloud should be one short clause. Cutting at the first full
    // stop keeps the first sentence of a longer tooltip.
    static string Clean(string s)
    {
        s = s.Trim().TrimEnd(':', '…').Trim();
        int stop = s.IndexOf(". ", StringComparison.Ordinal);
        // Cuts only past 20 characters so a short first phrase such as "Ctrl. Shift" is kept
        // whole; "Start recording. Press again to stop" becomes "Start recording".
        return stop > 20 ? s[..stop] : s;
    }
}
