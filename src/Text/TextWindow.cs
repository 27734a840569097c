/*
 * A plain-text editor window built entirely in code. The constructor reads the saved settings,
 * creates the editor box, a row of menu buttons, a collapsible find-and-replace bar and a status
 * bar, and wires shortcuts and events. Edits that must undo as one step go through Put, which
 * selects a range and replaces it; ReplaceAll, Transform and AiRun all use it. The dirty flag,
 * file path and display name are kept in step by Saved, New and the editor's TextChanged handler,
 * and MayDiscard guards every path that would drop unsaved text. The drawn font size is the chosen
 * size times Zoom, and each setting change is written at once through Keep.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;
using Clip.Vision;

namespace Clip.Text;

/// <summary>
/// Solvivan Text: a plain-text window for text read from captures, meeting notes and text files.
/// Menus File, Edit, Tools, Format, View and ✦ AI; find and replace; a status bar with the caret
/// place and the zoom. Wrap, font and status bar are kept in the settings.
/// </summary>
public sealed class TextWindow : Window
{
    /// <summary>
    /// Each filter is a bar-separated list of label and pattern pairs, shared by Open and Save.
    /// </summary>
    const string TextFiles = "Text|*.txt|Markdown|*.md|All files|*.*";
    const string Pictures = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    private string _name;
    /// <summary>
    /// The editor's FontSize is always this times Zoom, so 14 at a zoom of 1.5 is drawn at 21.
    /// </summary>
    private double _fontSize;                       // the size at 100 %
    private readonly Border _findBar;
    private readonly StackPanel _replaceRow;
    private readonly DockPanel _statusBar = new() { Margin = new Thickness(10, 4, 10, 6) };
    private readonly TextBlock _info = new() { FontSize = 11 };

    internal TextBox Editor { get; }
    internal TextBlock Status { get; } = new() { FontSize = 11 };
    /// <summary>
    /// Keyed by the untranslated name given to AddMenu, such as "File"; a repeated name replaces
    /// the entry, but both buttons stay in the row.
    /// </summary>
    internal Dictionary<string, Button> Menus { get; } = new();
    /// <summary>
    /// Replaced by a fresh menu on every click of a menu button.
    /// </summary>
    internal ContextMenu? LastMenu { get; private set; }
    internal Button CopyAllButton { get; }
    internal TextBox FindBox { get; } = new() { Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
    internal TextBox ReplaceBox { get; } = new() { Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
    internal CheckBox MatchCase { get; } = new() { Content = L.T("Match case"), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    internal TextBlock HitCount { get; } = new() { MinWidth = 24, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Null until the text is opened or saved, which makes the next Save ask for a place.
    /// </summary>
    internal string? FilePath { get; private set; }
    /// <summary>
    /// Set by the first text change and cleared by Saved and New; ShowTitle shows it as a leading
    /// star.
    /// </summary>
    internal bool IsDirty { get; private set; }
    /// <summary>
    /// A factor where 1 means 100 %; SetZoom keeps it between 0.1 and 5.
    /// </summary>
    internal double Zoom { get; private set; } = 1;
    internal string InfoText => _info.Text;
    internal bool StatusBarVisible => _statusBar.Visibility == Visibility.Visible;
    internal bool FindBarVisible => _findBar.Visibility == Visibility.Visible;

    /// <summary>
    /// A given path is used as the file to save to, so the first Save writes there without asking;
    /// until then the title serves as the display name.
    /// </summary>
    public TextWindow(string text, string title, string? path = null)
    {
        FilePath = path;
        _name = title;
        Width = 760;
        Height = 560;
        // The settings are read once here; later changes go through Keep.
        var s = AiSettings.Load();
        Editor = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = s.TextWrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsInactiveSelectionHighlightEnabled = true,     // a find shows while the find box has the focus
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10)
        };
        // Falls back when the settings hold no font or a size of zero or less, and italic always
        // starts off. This must follow the editor's creation, because ApplyFont sets its font and
        // calls SetZoom and ShowInfo.
        ApplyFont(s.TextFont ?? "Segoe UI", s.TextSize > 0 ? s.TextSize : 14, s.TextBold, false);

        // The menu row: each button opens its menu, built afresh so the checks are current.
        var menus = new StackPanel { Orientation = Orientation.Horizontal };
        // The item factories run on every click, not here. Grab text passes the chosen pictures
        // (null when cancelled) to GrabAsync and discards the task, so any error shows only in the
        // status text.
        AddMenu(menus, "File", () =>
        [
            Item("New", "Ctrl+N", New), Item("Open…", "Ctrl+O", Open), Item("Save", "Ctrl+S", () => Save()),
            Item("Save as…", "Ctrl+Shift+S", () => Save(true)), new Separator(),
            Item("Grab text from an image…", "", () => _ = GrabAsync(Prompt.OpenFiles(this, Pictures))), new Separator(),
            Item("Print…", "Ctrl+P", Print), new Separator(), Item("Close", "", Close),
        ]);
        AddMenu(menus, "Edit", () =>
        [
            Item("Undo", "Ctrl+Z", () => Editor.Undo()), Item("Redo", "Ctrl+Y", () => Editor.Redo()), new Separator(),
            Item("Cut", "Ctrl+X", Editor.Cut), Item("Copy", "Ctrl+C", Editor.Copy), Item("Paste", "Ctrl+V", Editor.Paste),
            Item("Delete", "Del", () => Editor.SelectedText = ""), new Separator(),
            Item("Find…", "Ctrl+F", () => ShowFind(false)), Item("Find next", "F3", () => FindNext(true)),
            Item("Find previous", "Shift+F3", () => FindNext(false)), Item("Replace…", "Ctrl+H", () => ShowFind(true)),
            Item("Go to…", "Ctrl+G", AskLine), new Separator(),
            Item("Select all", "Ctrl+A", Editor.SelectAll), Item("Time/Date", "F5", InsertDate), Item("Copy all", "", CopyAll),
        ]);
        AddMenu(menus, "Tools", () =>
        [
            Item("Join lines", "", () => Transform(JoinLines)), new Separator(),
            Item("UPPER CASE", "", () => Transform(t => t.ToUpper())), Item("lower case", "", () => Transform(t => t.ToLower())), new Separator(),
            Item("Sort lines", "", () => Transform(SortLines)), Item("Remove duplicate lines", "", () => Transform(RemoveDuplicateLines)),
            Item("Remove empty lines", "", () => Transform(RemoveEmptyLines)),
        ]);
        // The check mark reads the current wrap state when the menu is built, which is why menus
        // are rebuilt for each click.
        AddMenu(menus, "Format", () =>
        [
            Item("Word wrap", "", ToggleWrap, Editor.TextWrapping == TextWrapping.Wrap), Item("Font…", "", ChooseFont),
        ]);
        AddMenu(menus, "View", () =>
        [
            Item("Zoom in", "Ctrl+Plus", () => SetZoom(Zoom + 0.1)), Item("Zoom out", "Ctrl+Minus", () => SetZoom(Zoom - 0.1)),
            Item("Restore default zoom", "Ctrl+0", () => SetZoom(1)), new Separator(),
            Item("Status bar", "", ToggleStatusBar, StatusBarVisible),
        ]);
        AddMenu(menus, "✦ AI", () =>
        [
            Item("Summarize", "", () => _ = AiRun("Summarize the text in a few short sentences, in its own language. Answer with the summary only.")),
            Item("Translate…", "", Translate),
        ]);
        CopyAllButton = BarKit.Text("Copy all", "Copy the whole text");
        CopyAllButton.Click += (_, _) => CopyAll();
        var top = new DockPanel { Margin = new Thickness(6, 4, 6, 2) };
        // The DockPanel fills the remaining space with its last child, so the button docks right
        // and the menu row takes the rest.
        DockPanel.SetDock(CopyAllButton, Dock.Right);
        top.Children.Add(CopyAllButton);
        top.Children.Add(menus);

        // Find and replace, under the menus.
        var down = BarKit.Text("↓", "Find next (F3)");
        down.Click += (_, _) => FindNext(true);
        var up = BarKit.Text("↑", "Find previous (Shift+F3)");
        up.Click += (_, _) => FindNext(false);
        var one = BarKit.Text("Replace");
        one.Click += (_, _) => ReplaceOne();
        var all = BarKit.Text("Replace all");
        all.Click += (_, _) => ReplaceAll();
        var shut = BarKit.CornerClose("Close (Esc)");
        // Closing only hides the bar; the find text stays, so F3 keeps working.
        shut.Click += (_, _) => _findBar.Visibility = Visibility.Collapsed;
        // Kept as its own row so that ShowFind can show or hide just the replace part.
        _replaceRow = Row(ReplaceBox, one, all);
        _findBar = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 2, 8, 4),
            Child = new StackPanel { Children = { Row(FindBox, down, up, MatchCase, HitCount, shut), _replaceRow } }
        };
        // The count is refreshed whenever the find text or the case rule changes.
        FindBox.TextChanged += (_, _) => CountHits();
        MatchCase.Click += (_, _) => CountHits();
        // Only Shift on its own searches backward; any other mix, including no modifier, searches
        // forward. Handled keeps the Enter from going further.
        FindBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; FindNext(Keyboard.Modifiers != ModifierKeys.Shift); } };
        ReplaceBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; ReplaceOne(); } };

        // A resource reference, so the colour follows the "Muted" resource if it changes while the
        // window is open.
        Status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        _info.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // The position text docks right and Status, added last, fills the rest of the bar.
        DockPanel.SetDock(_info, Dock.Right);
        _statusBar.Children.Add(_info);
        _statusBar.Children.Add(Status);
        _statusBar.Visibility = s.TextStatusBar ? Visibility.Visible : Visibility.Collapsed;

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_findBar, Dock.Top);
        DockPanel.SetDock(_statusBar, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(_findBar);
        root.Children.Add(_statusBar);
        // The editor is added last so it fills the space the docked bars leave.
        root.Children.Add(Editor);
        Content = root;
        Theme.Dress(this);
        ShowTitle();

        // The starting text is set before this handler is attached, so it does not count as a
        // change. Only the first change redraws the title, and the hit count stays current while
        // the find bar is open.
        Editor.TextChanged += (_, _) =>
        {
            if (!IsDirty) { IsDirty = true; ShowTitle(); }
            if (FindBarVisible) CountHits();
        };
        Editor.SelectionChanged += (_, _) => ShowInfo();
        // A window-level preview event runs before the editor sees the key, so these shortcuts
        // take precedence over the editor's own. Ctrl+Y is not in the table and is left to the
        // editor box.
        PreviewKeyDown += (_, e) =>
        {
            // AltGr arrives as Ctrl+Alt: the character it types is not a shortcut.
            bool ctrl = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control, shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // F3, F5 and Escape match only without Ctrl, so Ctrl+F3, for example, falls through.
            // Escape is taken only while the find bar is open.
            Action? run = (e.Key, ctrl) switch
            {
                (Key.S, true) => shift ? () => Save(true) : () => Save(),
                (Key.N, true) => New,
                (Key.O, true) => Open,
                (Key.P, true) => Print,
                (Key.F, true) => () => ShowFind(false),
                (Key.H, true) => () => ShowFind(true),
                (Key.G, true) => AskLine,
                (Key.Z, true) => () => Editor.Undo(),
                (Key.OemPlus or Key.Add, true) => () => SetZoom(Zoom + 0.1),
                (Key.OemMinus or Key.Subtract, true) => () => SetZoom(Zoom - 0.1),
                (Key.D0 or Key.NumPad0, true) => () => SetZoom(1),
                (Key.F3, false) => () => FindNext(!shift),
                (Key.F5, false) => InsertDate,
                (Key.Escape, false) when FindBarVisible => () => _findBar.Visibility = Visibility.Collapsed,
                _ => null
            };
            // Keys that do not match are left unhandled, so ordinary typing reaches the editor.
            if (run == null) return;
            e.Handled = true;
            run();
        };
        // The close is stopped when the user cancels or the save they asked for does not happen.
        Closing += (_, e) => { if (!MayDiscard()) e.Cancel = true; };
        // Once loaded, the editor takes the focus and the first caret position is shown.
        Loaded += (_, _) => { Editor.Focus(); ShowInfo(); };
    }

    // ---------------------------------------------------------------- menus

    void AddMenu(Panel row, string name, Func<Control[]> items)
    {
        // FindResource throws when no "Btn" resource exists, so building the window depends on the
        // application providing that style.
        var b = new Button { Content = L.T(name), Style = (Style)Application.Current.FindResource("Btn"), Height = 28,
            Padding = new Thickness(10, 0, 10, 0), Background = Brushes.Transparent };
        b.Click += (_, _) =>
        {
            // A new menu is filled from the factory on every click, so check marks and texts match
            // the state at that moment.
            var m = new ContextMenu { PlacementTarget = b, Placement = PlacementMode.Bottom };
            foreach (var item in items()) m.Items.Add(item);
            LastMenu = m;
            m.IsOpen = true;
        };
        Menus[name] = b;
        row.Children.Add(b);
    }

    /// <summary>
    /// The keys text is only shown beside the header; the shortcuts themselves are handled in the
    /// window's PreviewKeyDown handler.
    /// </summary>
    static MenuItem Item(string header, string keys, Action run, bool on = false)
    {
        var mi = new MenuItem { Header = L.T(header), InputGestureText = keys, IsChecked = on };
        mi.Click += (_, _) => run();
        return mi;
    }

    static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    void ShowTitle() => Title = (IsDirty ? "*" : "") + _name + " - Solvivan Text";

    void ShowInfo()
    {
        // Lines of the text, not of the screen: a wrapped line counts once.
        int caret = Editor.CaretIndex, line = Editor.Text.AsSpan(0, caret).Count('\n');
        // The column counts the characters since the last line break before the caret. For
        // "ab\ncd" with the caret at 4, one break precedes it, and LastIndexOf gives 2, so col is
        // 4 - 3 = 1, shown as "Ln 2, Col 2". With no earlier break, LastIndexOf gives -1 and col
        // equals the caret.
        int col = caret - (caret == 0 ? 0 : Editor.Text.LastIndexOf('\n', caret - 1) + 1);
        // The zoom is shown as a rounded percentage, so 1.1 shows as 110%.
        _info.Text = $"Ln {line + 1}, Col {col + 1}    {Math.Round(Zoom * 100)}%";
    }

    /// <summary>Loads, changes and saves the settings, as each window does on its own.</summary>
    static void Keep(Action<AiSettings> change)
    {
        // Loading afresh on each change keeps values that other windows saved in the meantime and
        // overwrites only what change sets.
        var s = AiSettings.Load();
        change(s);
        s.Save();
    }

    // ---------------------------------------------------------------- File

    /// <summary>False when the window must stay as it is: Cancel, or a save that did not happen.</summary>
    bool MayDiscard()
    {
        // No discards the changes; Yes passes on Save's result, so a cancelled or failed save
        // keeps the window as it is.
        if (!IsDirty) return true;
        return Prompt.Ask(this, "Save the changes to " + _name + "?", MessageBoxButton.YesNoCancel) switch
        {
            MessageBoxResult.Cancel => false,
            MessageBoxResult.Yes => Save(),
            _ => true,
        };
    }

    void New()
    {
        // Clearing raises TextChanged, which sets IsDirty, so the flag is reset only after the
        // clear.
        if (!MayDiscard()) return;
        Editor.Clear();
        FilePath = null;
        _name = L.T("Untitled");
        IsDirty = false;
        ShowTitle();
    }

    void Open()
    {
        // Only the first picked file is used; a cancelled pick changes nothing.
        if (!MayDiscard() || Prompt.OpenFiles(this, TextFiles)?.FirstOrDefault() is not { } path) return;
        // Setting Text marks the window dirty through TextChanged, and Saved then clears the flag.
        // A failed read keeps the old text, path and name.
        try { Editor.Text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Prompt.Error(this, ex.Message); return; }
        Editor.CaretIndex = 0;
        Saved(path);
    }

    /// <summary>Writes the text to its file; the first save (and Save as) asks where. False when nothing was written.</summary>
    internal bool Save(bool asNew = false)
    {
        var path = asNew ? null : FilePath;
        // The suggested name is the current file name, or AppPaths.SafeFileName applied to the
        // display name, plus ".txt".
        path ??= Prompt.SaveFile(this, TextFiles, FilePath != null ? Path.GetFileName(FilePath) : AppPaths.SafeFileName(_name, "Text") + ".txt");
        if (path == null) return false;
        // File.WriteAllText writes UTF-8 without a byte-order mark, with the line breaks exactly
        // as the editor holds them.
        try { File.WriteAllText(path, Editor.Text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Prompt.Error(this, ex.Message); return false; }
        Saved(path);
        Status.Text = L.T("Saved ") + path;
        return true;
    }

    void Saved(string path)
    {
        FilePath = path;
        _name = Path.GetFileName(path);
        IsDirty = false;
        ShowTitle();
    }

    void Print()
    {
        // When Prompt.ShellHook is set, printing is handed to Prompt.Shell as a command and no
        // dialog opens.
        if (Prompt.ShellHook is not null) { Prompt.Shell("print:text " + _name); return; }
        try
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            // Printing uses the unzoomed _fontSize, so the page does not follow the on-screen
            // zoom. An infinite column width keeps the flow document from splitting each page into
            // columns.
            var doc = new FlowDocument(new Paragraph(new Run(Editor.Text)))
            {
                FontFamily = Editor.FontFamily, FontSize = _fontSize, FontWeight = Editor.FontWeight, FontStyle = Editor.FontStyle,
                PageWidth = dlg.PrintableAreaWidth, PageHeight = dlg.PrintableAreaHeight, PagePadding = new Thickness(60),
                ColumnWidth = double.PositiveInfinity,
            };
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, _name);
        }
        catch (Exception ex) { Status.Text = ex.Message; }   // no printer, or the printer refused it
    }

    /// <summary>Reads the text in each picture and puts it where the caret is.</summary>
    internal async Task GrabAsync(string[]? pictures)
    {
        // A null list, from a cancelled pick, means no pictures. Each picture is handled on its
        // own, so one failure only writes its message and the loop goes on.
        foreach (var path in pictures ?? [])
        {
            Status.Text = L.T("Reading text…");
            try
            {
                var picture = new BitmapImage();
                picture.BeginInit();
                // OnLoad reads the whole file during EndInit, so the picture file is not kept open
                // afterwards.
                picture.CacheOption = BitmapCacheOption.OnLoad;
                picture.UriSource = new Uri(path);
                picture.EndInit();
                var text = (await LocalVision.OcrAsync(picture)).Text;
                // A result of only whitespace counts as no text and leaves the editor unchanged.
                if (text.Trim().Length == 0) { Status.Text = L.T("No text found in ") + Path.GetFileName(path); continue; }
                // The text replaces the selection at the caret, and the caret then moves past it,
                // so several pictures are inserted one after another in order with no separator.
                Editor.SelectedText = text;
                Editor.Select(Editor.SelectionStart + text.Length, 0);
                Status.Text = L.T("Read the text of ") + Path.GetFileName(path);
            }
            catch (Exception ex) { Status.Text = ex.Message; }
        }
    }

    // ---------------------------------------------------------------- Edit

    /// <summary>Replaces a part of the text as one step, so one Undo takes it back.</summary>
    void Put(int start, int length, string value)
    {
        Editor.Select(start, length);
        Editor.SelectedText = value;
    }

    void CopyAll()
    {
        // The status message appears only when SafeClipboard reports success.
        if (SafeClipboard.SetText(Editor.Text)) Status.Text = L.T("Copied the whole text");
    }

    /// <summary>The time and today's date (short forms of this PC's language) at the caret.</summary>
    void InsertDate()
    {
        var now = DateTime.Now;
        // "t" and "d" are the short time and short date patterns of the current culture; the
        // result replaces any selection.
        Editor.SelectedText = $"{now:t} {now:d}";
        // Collapses the selection to its end so that typing continues after the inserted text.
        Editor.Select(Editor.SelectionStart + Editor.SelectionLength, 0);
    }

    void AskLine()
    {
        // Uses the same break counting as ShowInfo, so the suggested number is the caret's current
        // line.
        int line = Editor.Text.AsSpan(0, Editor.CaretIndex).Count('\n') + 1;
        // A cancelled or non-numeric answer leaves the caret where it is; GoTo handles numbers out
        // of range.
        if (int.TryParse(Dialogs.Prompt(this, "Go to line", "Line number", line.ToString()), out var n)) GoTo(n);
    }

    /// <summary>The caret to the start of that line (1 = the first).</summary>
    internal void GoTo(int line)
    {
        // Lines of the text, not of the screen: the place just after the (line - 1)th break.
        int i = 0;
        // Each step moves past one more '\n'. For "a\nb\nc", GoTo(3) stops at index 4, the "c". A
        // larger number stops at the start of the last line, and 1 or less stays at 0.
        for (int n = 1; n < line && Editor.Text.IndexOf('\n', i) is var next and >= 0; n++) i = next + 1;
        Editor.Select(i, 0);
        Reveal(i);
        Editor.Focus();
    }

    void Reveal(int at)
    {
        // ScrollToLine takes screen lines, which this index gives. A negative index, returned when
        // no line can be found, skips the scroll.
        if (Editor.GetLineIndexFromCharacterIndex(at) is var line and >= 0) Editor.ScrollToLine(line);
    }

    // ---------------------------------------------------------------- find and replace

    StringComparison How => MatchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>Opens the find bar (with the replace row when asked), taking a one-line selection as what to find.</summary>
    internal void ShowFind(bool replace)
    {
        _findBar.Visibility = Visibility.Visible;
        _replaceRow.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        // A selection that spans lines is not copied, since the find box holds one line.
        if (Editor.SelectedText is { Length: > 0 } picked && !picked.Contains('\n')) FindBox.Text = picked;
        CountHits();
        FindBox.Focus();
        FindBox.SelectAll();
    }

    /// <summary>Selects the next (or previous) match, going round at the end; false when there is none.</summary>
    internal bool FindNext(bool forward)
    {
        var what = FindBox.Text;
        var text = Editor.Text;
        if (what.Length == 0) return false;
        // Forward searching starts after the current selection, so a selected match is not found
        // again. Backward searching looks only at the text before the selection start.
        int at = forward ? text.IndexOf(what, Editor.SelectionStart + Editor.SelectionLength, How)
                         : text[..Editor.SelectionStart].LastIndexOf(what, How);
        // Wraps around: with "a a", the find text "a" and the second "a" selected, the forward
        // search finds nothing and the search restarts at 0.
        if (at < 0) at = forward ? text.IndexOf(what, How) : text.LastIndexOf(what, How);
        if (at < 0) { Status.Text = L.T("Not found: ") + what; return false; }
        Editor.Select(at, what.Length);
        Reveal(at);
        return true;
    }

    /// <summary>The number of matches, shown beside the find box.</summary>
    internal void CountHits()
    {
        var what = FindBox.Text;
        int n = 0;
        if (what.Length > 0)
            for (int at = Editor.Text.IndexOf(what, How); at >= 0; at = Editor.Text.IndexOf(what, at + what.Length, How)) n++;
        // An empty find box shows nothing rather than 0.
        HitCount.Text = what.Length == 0 ? "" : n.ToString();
    }

    /// <summary>Replaces the selected match, then finds the next.</summary>
    internal void ReplaceOne()
    {
        // Replaces only when the selection equals the find text under the current case rule. The
        // first press therefore just finds a match, and the next press replaces it.
        if (Editor.SelectionLength > 0 && string.Equals(Editor.SelectedText, FindBox.Text, How))
            Editor.SelectedText = ReplaceBox.Text;
        FindNext(true);
    }

    /// <summary>Replaces every match as one step; returns how many there were.</summary>
    internal int ReplaceAll()
    {
        var what = FindBox.Text;
        var with = ReplaceBox.Text;
        var text = Editor.Text;
        if (what.Length == 0) return 0;
        var sb = new StringBuilder();
        int n = 0, from = 0;
        // Matching runs left to right without overlap, so replacing "aa" with "b" in "aaa" gives
        // "ba".
        for (int at = text.IndexOf(what, How); at >= 0; at = text.IndexOf(what, from, How))
        {
            sb.Append(text, from, at - from).Append(with);
            from = at + what.Length;
            n++;
        }
        if (n > 0)
        {
            // The whole text is swapped in one Put, so one Undo takes it all back. With no match,
            // nothing is put, so the text is neither marked dirty nor given an undo step.
            Put(0, text.Length, sb.Append(text, from, text.Length - from).ToString());
            Editor.CaretIndex = 0;
        }
        Status.Text = L.T("Replaced: ") + n;
        return n;
    }

    // ---------------------------------------------------------------- Tools

    /// <summary>Changes the selection, or the whole text when nothing is selected, as one step.</summary>
    internal void Transform(Func<string, string> change)
    {
        // With a selection, only that range changes and the caret is not moved to the start.
        if (Editor.SelectionLength > 0) { Put(Editor.SelectionStart, Editor.SelectionLength, change(Editor.SelectedText)); return; }
        Put(0, Editor.Text.Length, change(Editor.Text));
        Editor.CaretIndex = 0;
    }

    /// <summary>
    /// Turns "\r\n" into "\n" before splitting; a lone "\r" stays in its line. Callers join with
    /// "\r\n", so the result always uses that break.
    /// </summary>
    static string[] Lines(string text) => text.Replace("\r\n", "\n").Split('\n');

    /// <summary>The lines as one, a single space where each break was (the breaks OCR leaves in a paragraph).</summary>
    internal static string JoinLines(string text) => Regex.Replace(text, @"[ \t]*\r?\n\s*", " ");
    /// <summary>
    /// Sorts by the current culture. "b\r\na\r\n" splits into "b", "a" and an empty closing line,
    /// which gives "a\r\nb\r\n".
    /// </summary>
    internal static string SortLines(string text)
    {
        var lines = Lines(text);
        // A closing line break stays at the end rather than sorting up as an empty first line.
        bool closing = lines.Length > 1 && lines[^1].Length == 0;
        return string.Join("\r\n", (closing ? lines[..^1] : lines).Order(StringComparer.CurrentCulture)) + (closing ? "\r\n" : "");
    }
    /// <summary>
    /// Distinct keeps the first of each line in its original order and compares exactly, so "A" and
    /// "a" both stay.
    /// </summary>
    internal static string RemoveDuplicateLines(string text) => string.Join("\r\n", Lines(text).Distinct());
    /// <summary>
    /// Lines of only whitespace are dropped, and so is the empty part after a closing break.
    /// </summary>
    internal static string RemoveEmptyLines(string text) => string.Join("\r\n", Lines(text).Where(l => l.Trim().Length > 0));

    // ---------------------------------------------------------------- Format and View

    void ToggleWrap()
    {
        bool wrap = Editor.TextWrapping != TextWrapping.Wrap;
        Editor.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // The new state is saved at once for the next window.
        Keep(s => s.TextWrap = wrap);
    }

    void ChooseFont()
    {
        // The dialog starts from the unzoomed size, so zooming does not alter the chosen size.
        var now = new Dialogs.FontChoice(Editor.FontFamily.Source, _fontSize, Editor.FontWeight == FontWeights.Bold, Editor.FontStyle == FontStyles.Italic);
        if (Dialogs.Font(this, now) is not { } f) return;
        ApplyFont(f.Family, f.Size, f.Bold, f.Italic);
        Keep(s => { s.TextFont = f.Family; s.TextSize = f.Size; s.TextBold = f.Bold; });
    }

    void ApplyFont(string family, double size, bool bold, bool italic)
    {
        Editor.FontFamily = new FontFamily(family);
        Editor.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        Editor.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
        _fontSize = size;
        // Reapplying the current zoom sets the drawn size from the new _fontSize.
        SetZoom(Zoom);
    }

    /// <summary>10 % to 500 %; the font is drawn at the chosen size times the zoom.</summary>
    void SetZoom(double zoom)
    {
        // Rounding to one decimal drops floating-point drift when steps of 0.1 are added, and the
        // clamp stops zooming out below 0.1.
        Zoom = Math.Clamp(Math.Round(zoom, 1), 0.1, 5);
        Editor.FontSize = _fontSize * Zoom;
        ShowInfo();
    }

    void ToggleStatusBar()
    {
        _statusBar.Visibility = StatusBarVisible ? Visibility.Collapsed : Visibility.Visible;
        // The flag is read after the toggle, so the new state is saved.
        Keep(s => s.TextStatusBar = StatusBarVisible);
    }

    // ---------------------------------------------------------------- AI

    void Translate()
    {
        // An empty or cancelled answer does nothing; the answer is placed in the instruction as
        // typed.
        if (Dialogs.Prompt(this, "Translate", "Into which language?", "English") is { Length: > 0 } lang)
            _ = AiRun($"Translate the text into {lang}. Keep its lines and layout. Answer with the translation only.");
    }

    /// <summary>Sends the selection (or the whole text) to the AI with this instruction and puts the
    /// answer in its place as one step; the window is disabled meanwhile.</summary>
    internal async Task AiRun(string instruction)
    {
        // The settings are read for each request, so AI setup done after the window opened takes
        // effect.
        var ai = AiRouter.Create(AiSettings.Load());
        if (!ai.Configured) { Status.Text = L.T("Set up AI first: Settings → AI."); return; }
        bool whole = Editor.SelectionLength == 0;
        // The range is fixed before the wait. Disabling the window keeps the text from changing
        // meanwhile, so start and length still fit the text when the answer comes.
        int start = whole ? 0 : Editor.SelectionStart, length = whole ? Editor.Text.Length : Editor.SelectionLength;
        IsEnabled = false;
        Status.Text = L.T("Asking the AI…");
        try
        {
            var answer = (await ai.AskAsync(instruction, Editor.Text.Substring(start, length))).Trim();
            // Returning here still runs the finally block, so the window is enabled again.
            if (answer.Length == 0) { Status.Text = L.T("The AI gave no answer."); return; }   // the text stays as it is
            Put(start, length, answer);
            // Clears the "Asking" message after a successful replacement.
            Status.Text = "";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }
}
