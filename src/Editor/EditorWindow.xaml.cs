using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Brushes = System.Windows.Media.Brushes;
using Clip.Render;
using Clip.Ui;
using Size = System.Windows.Size;

namespace Clip.Editor;

/// <summary>
/// The editor — one page, one tool if you want it, everything stays editable. A
/// left rail of tools, the page in the middle, and the start of the bottom area:
/// a strip of the clips you've taken recently, so you can flick between them.
/// </summary>
public partial class EditorWindow : Window
{
    // The recent clips along the bottom, so you can flick between captures.
    private void LoadRecent()
    {
        // The strip is rebuilt from scratch on every call, so reloading never stacks a second set
        // of buttons. The search asks for 14 so that two entries can be dropped and 12 still show:
        // the clip being edited and one file deleted since.
        Recent.Children.Clear();
        // Newest first, minus the one you're editing and anything deleted since.
        // A dozen is plenty for a strip that should stay out of the way.
        var recent = _library.Search("", limit: 14, kind: "image")
            .Where(i => i.Path != _doc.FilePath && File.Exists(i.Path)).Take(12).ToList();
        // The setting only decides whether the strip shows. The bottom bar below depends on the
        // count alone, so it stays up while the strip is switched off.
        bool showRecent = AiSettings.Load().EditorShowRecent;
        RecentToggle.IsChecked = showRecent;

        RecentBar.Visibility = recent.Count == 0 || !showRecent ? Visibility.Collapsed : Visibility.Visible;
        BottomBar.Visibility = recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // With no other clips, both bars are collapsed and no buttons are built.
        if (recent.Count == 0) return;

        foreach (var item in recent)
        {
            BitmapSource? thumb = null;
            // A thumbnail that fails to load leaves the button with an empty image rather than
            // dropping the clip from the strip.
            try { thumb = ClipFile.LoadThumbnail(item.Path); } catch { }
            var b = new Button { Style = (Style)FindResource("IconBtn"), Width = 56, Height = 36, Padding = new Thickness(2),
                                 Margin = new Thickness(2, 0, 2, 0), ToolTip = item.Title, Tag = item.Path,
                                 Content = new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true,
                                     Child = new Image { Source = thumb, Stretch = Stretch.UniformToFill } } };
            // Each pass of the foreach has its own item, so every button opens its own clip.
            b.Click += (_, _) => SwitchTo(item.Path);
            AutomationProperties.SetName(b, "Open " + item.Title);
            Recent.Children.Add(b);
        }
    }

    // Opens the clip in a new editor where this one stands, at its size and
    // state, then closes this one.
    internal void SwitchTo(string path)
    {
        // Without a service nothing opens, and this window stays as it is.
        if (_service == null) return;
        ClipDocument doc;
        try { doc = ClipFile.Load(path); }
        catch (Exception x) { SetStatus(x.Message); return; }   // deleted or damaged since the strip was made
        var next = _service.OpenEditor(doc);
        // The bounds are copied before Close, while this window's values are still live.
        next.Left = Left; next.Top = Top; next.Width = Width; next.Height = Height;
        // Maximized is copied on its own. Left, Top, Width and Height then act as the bounds it
        // restores to.
        if (WindowState == WindowState.Maximized) next.WindowState = WindowState.Maximized;
        Close();
    }

    // The step numbers' own format. A label per number has to come from somewhere,
    // so it is a style like the size and the colour are: changing it renumbers
    // every step on the page, through the same path the renumber-as-you-go uses.
    private void StepFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Surface == null) return;
        // _syncingProps is set while the panel is being loaded from a style or a selection. Those
        // changes must not be written back or renumber anything.
        if (StepCombo.SelectedItem is not ComboBoxItem { Tag: string fmt } || _syncingProps) return;

        Surface.Style.StepFormat = fmt;
        // Only steps whose format differs are touched. When none differ, the method returns before
        // BeginChange, so no empty undo step is recorded.
        var stepsOnPage = _doc.Page.Objects.Where(o => o.Kind == ShapeKind.Step && o.StepFormat != fmt).ToList();
        if (stepsOnPage.Count == 0) return;

        // All the steps change inside one BeginChange/Commit pair, so a single undo restores every
        // label.
        Surface.BeginChange();
        foreach (var o in stepsOnPage) o.StepFormat = fmt;
        Surface.Commit();
    }

    // A favorite is the *current style*, captured — the tool you're holding, its
    // colour, stroke, size, arrowhead, shadow and redaction. One click to redo all
    // of it; saved in the settings so every capture on this machine can reach it.
    private void AddFavorite_Click(object sender, RoutedEventArgs e)
    {
        ToolStyle s = Surface.Style;
        var fav = new FavoriteStyle { Tool = Surface.Tool.ToString(), Color = s.Color, Stroke = s.Stroke,
                                      FontSize = s.FontSize, Opacity = s.Opacity,
                                      Bold = s.Bold, Shadow = s.Shadow, Redact = s.Redact,
                                      Glyph = s.Glyph, StepFormat = s.StepFormat };

        var settings = AiSettings.Load();
        // Two favorites are equal when every field serializes the same. A new field on
        // FavoriteStyle takes part in the check without any change here.
        if (settings.Favorites.Any(f => JsonEq(f, fav)))
        { SetStatus("That style is already a favorite."); return; }

        settings.Favorites.Add(fav);
        // The list is capped at 12 and the oldest goes first: adding a 13th removes the one at
        // index 0.
        if (settings.Favorites.Count > 12) settings.Favorites.RemoveAt(0);
        settings.Save();
        RefreshFavorites();
        SetStatus("Saved " + fav.Tool + " in this colour as a favorite. Right-click a favorite to remove it.");
    }

    private static bool JsonEq(FavoriteStyle a, FavoriteStyle b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>The favorites bar, read from settings. The hint shows until there are some.</summary>
    internal void RefreshFavorites()
    {
        FavBar.Children.Clear();
        var favs = AiSettings.Load().Favorites;
        FavHint.Visibility = favs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var f in favs)
        {
            // Fill is shown with the erase icon. Any tool name with no icon of its own falls back
            // to the star.
            string icon = f.Tool.ToLowerInvariant() switch { "fill" => "erase", "replace" => "replace",
                                                              "move" => "move",
                                                              var t => Icons.Paths.ContainsKey(t) ? t : "star" };
            var b = new Button { Style = (Style)FindResource("IconBtn"), Width = 30, Height = 30,
                                 Content = Icons.Make(icon, 16, 1.6),
                                 // The colour the favorite was made in - so the bar shows what each does.
                                 Foreground = global::Clip.Render.Renderer.BrushOf(f.Color == "#FFFFFF" ? "#8E8E93" : f.Color),
                                 ToolTip = $"{f.Tool} · {f.Color} · stroke {f.Stroke:0} · size {f.FontSize:0}",
                                 Tag = f };
            b.Click += (_, _) => ApplyFavorite(f);
            AutomationProperties.SetName(b, "Favorite: " + f.Tool + ", " + f.Color);

            var remove = new MenuItem { Header = "Remove favorite" };
            remove.Click += (_, _) =>
            {
                var s = AiSettings.Load();
                // Matching is by value, so every identical copy is removed, not only this
                // button's.
                s.Favorites.RemoveAll(x => JsonEq(x, f));
                s.Save();
                RefreshFavorites();
            };
            b.ContextMenu = new ContextMenu { Items = { remove } };
            FavBar.Children.Add(b);
        }
    }

    /// <summary>Makes a favorite the current style and the tool you're holding.</summary>
    internal void ApplyFavorite(FavoriteStyle f)
    {
        ToolStyle s = Surface.Style;
        s.Color = f.Color;             s.Stroke = f.Stroke;             s.FontSize = f.FontSize;
        s.Opacity = f.Opacity;         s.Bold = f.Bold;                 s.Shadow = f.Shadow;
        s.Redact = f.Redact;           s.Glyph = f.Glyph;               s.StepFormat = f.StepFormat;

        // The flag stays set until every control is assigned. Otherwise each assignment would run
        // Prop_Changed and restyle the selection halfway through.
        _syncingProps = true;          // the panel reads the style - don't write it straight back
        StrokeSlider.Value = f.Stroke;
        SizeSlider.Value = f.FontSize;
        OpacitySlider.Value = f.Opacity;
        BoldCheck.IsChecked = f.Bold;
        ShadowCheck.IsChecked = f.Shadow;
        // This index mapping has to stay the inverse of RedactChoice: 0 Pixelate, 1 Blackout, 2
        // Blur.
        if (f.Tool == nameof(Tool.Spotlight)) SpotCombo.SelectedIndex = f.Redact == RedactStyle.Blur ? 1 : 0;   // its own combo
        else RedactCombo.SelectedIndex = f.Redact == RedactStyle.Blackout ? 1 : f.Redact == RedactStyle.Blur ? 2 : 0;
        // Combo order is 1 for "A", 2 for "a" and 3 for "I". Any other format shows as index 0.
        StepCombo.SelectedIndex = f.StepFormat switch { "A" => 1, "a" => 2, "I" => 3, _ => 0 };
        _syncingProps = false;

        // The tool is switched only after the style is in place, so the new tool starts with the
        // favorite's settings.
        SelectTool(f.Tool);            // switch to what the favorite was made with
        HighlightSwatch();
        HighlightStamp();
    }

    // Redaction style, read off the dropdown index - Pixelate / Blackout / Blur.
    private RedactStyle RedactChoice => RedactCombo.SelectedIndex switch
    {
        1 => RedactStyle.Blackout,
        2 => RedactStyle.Blur,
        _ => RedactStyle.Pixelate,
    };

    // Stroke / Size / Color changed: they apply to what you're drawing next. And,
    // if something's already selected, they restyle it too.
    private void Prop_Changed(object sender, RoutedEventArgs e)
    {
        if (Surface == null || _syncingProps) return;

        ToolStyle s = Surface.Style;
        s.Stroke = StrokeSlider.Value;
        s.FontSize = SizeSlider.Value;
        s.Opacity = OpacitySlider.Value;
        s.Bold = BoldCheck.IsChecked ?? false;
        s.Shadow = ShadowCheck.IsChecked ?? false;
        if (Surface.Tool != Tool.Spotlight) s.Redact = RedactChoice;   // there it's SpotCombo's

        var sel = Surface.Selected;
        // The selection is restyled only when something actually differs, so moving a slider to
        // the same value makes no undo entry. Opacity gets a 0.01 tolerance because slider values
        // are doubles.
        if (sel != null && (sel.Stroke != s.Stroke || sel.FontSize != s.FontSize
            || Math.Abs(sel.Opacity - s.Opacity) > 0.01 || sel.Bold != s.Bold
            || sel.Shadow != s.Shadow || (sel.Kind == ShapeKind.Redact && sel.Redact != s.Redact)))
        {
            Surface.ApplyToSelection(x =>
            {
                x.Stroke = s.Stroke; x.FontSize = s.FontSize; x.Opacity = s.Opacity;
                x.Bold = s.Bold; x.Shadow = s.Shadow;
                // The redaction style only means something on redact marks; other shapes keep
                // theirs.
                if (x.Kind == ShapeKind.Redact) x.Redact = s.Redact;
            });
        }
    }

    // Load the panel from what's selected.
    private void SyncPropsFromSelection()
    {
        var sel = Surface.Selected;
        // With nothing selected, the panel keeps showing the current drawing style.
        if (sel == null) return;
        _syncingProps = true;
        StrokeSlider.Value = sel.Stroke;
        SizeSlider.Value = sel.FontSize;
        OpacitySlider.Value = sel.Opacity;
        BoldCheck.IsChecked = sel.Bold;
        ShadowCheck.IsChecked = sel.Shadow;
        if (sel.Kind == ShapeKind.Redact) RedactCombo.SelectedIndex = sel.Redact == RedactStyle.Blackout ? 1 : sel.Redact == RedactStyle.Blur ? 2 : 0;   // a spotlight's mode isn't a redaction style
        _syncingProps = false;
    }

    /// <summary>The open flyout for the current tool group (null when none is open).</summary>
    internal ContextMenu? GroupMenu { get; private set; }

    /// <summary>
    /// First throws when no tool button carries the tag, so every tool name used here must match a
    /// button's Tag.
    /// </summary>
    private RadioButton ToolRadio(string tag) =>
        Tools.Children.OfType<RadioButton>().First(r => (string?)r.Tag == tag);

    // The display name and the shortcut out of a tool button: "Redact   B"
    // becomes ("Redact", "B"). One source of truth - the button's own label -
    // so a menu or face that names a tool can't drift from its shortcut, and a
    // shortcut that changes in the tooltip changes in the menu too.
    internal static (string Name, string Gesture) ToolLabel(RadioButton r)
    {
        // A button with no tooltip falls back to its Tag. A label with no run of three spaces
        // becomes the whole name with an empty gesture.
        string raw = (r.ToolTip as string) ?? (string)r.Tag;
        var parts = raw.Split("   ", 2);
        return (parts[0].Trim(), parts.Length > 1 ? parts[1].Trim().Split(' ')[0] : "");
    }

    private void BuildToolGroups()
    {
        foreach (var (id, head, tools) in Groups)
        {
            // Separators go before these groups, splitting the rail into sections.
            if (id is "draw" or "hide" or "crop")
            {
                var sep = new Border { Width = 1, Height = 18, Margin = new Thickness(3, 0, 3, 0 ) };
                sep.SetResourceReference(Border.BackgroundProperty, "Line");
                ToolGroups.Children.Add(sep);
            }

            // A group starts out showing its first tool. It follows the last one used after that.
            _groupTool[id] = tools[0];
            // A button with the tools it conceals: click uses the current one, a
            // thin mark in the corner says there are more, and a right-click (or
            // that mark) opens them. The mark is how you know a tool's hiding.
            var rb = new RadioButton { Style = (Style)FindResource("Tool"), GroupName = "toolgroup",
                                       Width = 30, Height = 30, Margin = new Thickness(1, 0, 1, 0), Tag = id };
            rb.Click += (_, _) => SelectTool(_groupTool[id]);
            // Marking the event handled stops any other context menu from opening over the group's
            // own.
            rb.MouseRightButtonUp += (_, e) => { OpenGroupMenu(id, rb); e.Handled = true; };

            var hit = new Grid();
            hit.Children.Add(rb);
            if (tools.Length > 1)
            {
                var mark = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M5,0 L5,5 L0,5 Z"),
                                   Width = 5, Height = 5, Margin = new Thickness(0, 0, 4, 4),
                                   HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                   VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                                   IsHitTestVisible = false };
                mark.SetResourceReference(System.Windows.Shapes.Path.FillProperty, "Muted");
                hit.Children.Add(mark);
                rb.ToolTip = null;   // a button's tooltip is the tool; this one has two
            }
            ToolGroups.Children.Add(hit);
            GroupButtons[id] = rb;
            DressGroup(id);
        }
    }

    /// <summary>The group button shows its current tool's icon, its name, its shortcut.</summary>
    private void DressGroup(string id)
    {
        var btn = GroupButtons[id];
        var current = ToolRadio(_groupTool[id]);
        var (name, gesture) = ToolLabel(current);
        btn.Content = Icons.Make(global::Clip.Ui.Icon.GetName(current), 16, 1.6);
        var tools = Groups.First(g => g.Id == id).Tools;
        int more = tools.Length - 1;
        // A group with one tool keeps that tool's own tooltip unchanged.
        btn.ToolTip = more <= 0 ? current.ToolTip
            : $"{name}{(gesture == "" ? "" : "   " + gesture)}\nRight-click or the corner mark for {more} more";
        AutomationProperties.SetName(btn, name);
    }

    /// <summary>The tools a group conceals - choose one to make it the group's own.</summary>
    internal void OpenGroupMenu(string id, FrameworkElement at)
    {
        var (_, groupName, tools) = Groups.First(g => g.Id == id);
        var menu = new ContextMenu { PlacementTarget = at,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 6 };
        menu.Items.Add(new MenuItem { Header = groupName, IsEnabled = false, FontSize = 11 });
        foreach (var tool in tools)
        {
            var rb = ToolRadio(tool);
            var (name, gesture) = ToolLabel(rb);
            var mi = new MenuItem { Header = name, InputGestureText = gesture,
                                    Icon = Icons.Make(global::Clip.Ui.Icon.GetName(rb), 14, 1.6),
                                    IsChecked = Surface.Tool.ToString() == tool, Tag = tool };
            mi.Click += (_, _) => SelectTool(tool);   // SelectTool reads the group and dresses it
            menu.Items.Add(mi);
        }
        // The open menu is kept so other code can tell whether a group flyout is showing.
        GroupMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>Everything that should follow the tool: the bar it lives in, the group's face, the panels.</summary>
    private void SyncToolUi()
    {
        if (GroupButtons.Count == 0) return;   // built in Loaded, which runs after the first sync

        string tool = Surface.Tool.ToString();
        var group = Groups.FirstOrDefault(g => g.Tools.Contains(tool));
        // FirstOrDefault on a tuple gives a default whose Id is null when no group holds the tool.
        // The group face is then left alone and no group button stays checked.
        if (group.Id != null)
        {
            _groupTool[group.Id] = tool;       // the group shows the tool you used last
            DressGroup(group.Id);
        }
        foreach (var (id, btn) in GroupButtons) btn.IsChecked = id == group.Id;
        // Only the part before " ·" is shown as the tool's name.
        ToolName.Text = ToolLabel(ToolRadio(tool)).Name.Split(" ·")[0];

        var t = Surface.Tool;
        SizeGroup.Visibility = t == Tool.Text || t == Tool.Step || t == Tool.Stamp
                               || t == Tool.Callout ? Visibility.Visible : Visibility.Collapsed;
        WidthGroup.Visibility = (t == Tool.Text || t == Tool.Step || t == Tool.Stamp || t == Tool.Redact
                                 || t == Tool.Fill || t == Tool.Simplify || t == Tool.Crop || t == Tool.Move
                                 || t == Tool.Replace || t == Tool.CutOut) ? Visibility.Collapsed : Visibility.Visible;

        // Things to use (the swatches, the More menu) belong with an action on
        // the page; cropping is not one.
        var actionsVisibility = t == Tool.Crop ? Visibility.Collapsed : Visibility.Visible;
        Swatches.Visibility = SwatchSep.Visibility = actionsVisibility;
        MoreSep.Visibility = MoreBtn.Visibility = actionsVisibility;

        SyncCropUi();
    }

    // Follow a crop. The surface's size changes when the page does, and the
    // zoom's fit-to-window only reruns on a window resize - so after a crop the
    // page would not fill the window. Refit on any change; the new size renders
    // at the next layout pass.
    private void FollowSize()
    {
        var now = (_doc.Original.PixelWidth, _doc.Original.PixelHeight);
        if (now == _shownSize) return;
        _shownSize = now;
        // The refit is queued at Loaded priority so it runs after layout has taken in the new page
        // size.
        Dispatcher.BeginInvoke(() => SetZoom(ZoomLevel), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Reset crop: drops the page's crop; with none on the page, undoes a crop just made.
    private void CropReset_Click(object sender, RoutedEventArgs e)
    {
        // A crop on the page is cleared first. Undo is used only when the page has no crop and one
        // was just made.
        if (_doc?.Page.Crop != null) { Surface.ClearCrop(); return; }
        if (_justCropped) Surface.Undo();
    }

    private void More_Click(object sender, RoutedEventArgs e) => MorePopup.IsOpen = !MorePopup.IsOpen;

    // One tab at a time: the chosen pane shows, the rest stay out of the way.
    private void SideTab_Checked(object sender, RoutedEventArgs e)
    {
        if (StylePane == null || AssistPane == null || InfoPane == null) return;   // during construction
        // Hidden keeps the panes in the layout, so switching tabs does not change the panel's
        // size.
        StylePane.Visibility = StyleTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        AssistPane.Visibility = AssistTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        InfoPane.Visibility = InfoTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>The side panel chosen from the rail: remembered, shown or gone.</summary>
    private void SideToggle_Click(object sender, RoutedEventArgs e)
    {
        var settings = Ai.AiSettings.Load();
        settings.EditorSidePanel = SideToggle.IsChecked == true;
        settings.Save();
        ShowSidePanel(settings.EditorSidePanel);
    }

    // Show or hide the whole right-hand panel. In fit mode the page refits to
    // the room that's left.
    internal void ShowSidePanel(bool show)
    {
        SideToggle.IsChecked = show;
        SidePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The column takes the panel's width so the top row lines up with it; it is 0 when the
        // panel is hidden.
        TopSideCol.Width = new GridLength(show ? SidePanel.Width : 0);
        // ZoomLevel 0 means fit to window.
        if (ZoomLevel == 0)   // fit mode only; a zoom in progress runs its own course
            Dispatcher.BeginInvoke(() => SetZoom(0), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Front_Click(object sender, RoutedEventArgs e) => Surface.Reorder(toFront: true);
    private void Back_Click(object sender, RoutedEventArgs e) => Surface.Reorder(toFront: false);

    private void Delete_Click(object sender, RoutedEventArgs e) => Surface.DeleteSelected();

    // Show the page's current decorations. The document is the truth, so opening
    // the expander again after closing it still shows what's on the page.
    private void LoadEffects()
    {
        // _loading keeps the effect controls' change handlers from writing these values back into
        // the document.
        _loading = true;
        var ef = _doc.Page.Effects;
        FxBorder.IsChecked = ef.Border;   FxShadow.IsChecked = ef.Shadow;   FxRounded.IsChecked = ef.Rounded;
        FxTorn.IsChecked = ef.TornEdge;    FxGray.IsChecked = ef.Grayscale;    FxWave.IsChecked = ef.WaveEdge;
        FxFade.IsChecked = ef.FadeEdge;
        FxPerspective.IsChecked = ef.Perspective;
        FxCurl.IsChecked = ef.PageCurl;
        FxCaption.Text = ef.Caption ?? "";  FxWatermark.Text = ef.Watermark ?? "";
        // The expander opens by itself only when the page already has some effect.
        if (ef.Any) FxExpander.IsExpanded = true;
        _loading = false;
    }
}
