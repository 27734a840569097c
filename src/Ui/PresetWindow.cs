/*
 * Builds an editing window over one CapturePreset and writes the user's choices back into that
 * same object. The constructor fills each control from the preset and lays them out in a scrolling
 * stack above a bottom button bar. Nothing reaches the preset until Save, which calls Apply to
 * parse, clamp and map the controls back to stored ids. ShowModal must be used instead of
 * ShowDialog for Save and Cancel to end a modal session correctly, because it sets IsModal before
 * the window opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Clip.Ai;

namespace Clip.Ui;

/// <summary>Create / edit one capture preset (ShareX-style): what to grab, how big, extras and in/out processing.</summary>
public sealed class PresetWindow : Window
{
    /// <summary>
    /// Each entry pairs the Id stored in the preset with the Label shown in its combo. Apply turns
    /// the combo's SelectedIndex back into an Id by position, so the array order is the mapping.
    /// </summary>
    public static readonly (string Id, string Label)[] Modes =
    {
        ("Image","Image"), ("Video","Video"), ("Gif","GIF"), ("Scrolling","Scrolling capture"),
        ("Text","Grab text"), ("Steps","Step capture"), ("Camera","Camera recording"), ("TimeLapse","Time-lapse"),
    };
    public static readonly (string Id, string Label)[] Areas =
    {
        ("Region","Drag a region / click a window or part"), ("FullScreen","Full screen"),
        ("Fixed","Exact size"), ("Multiple","Multiple areas"), ("LastArea","Same area as last time"),
    };
    public static readonly (string Id, string Label)[] Outputs =
    {
        ("Editor","Open in the editor"), ("Clipboard","Copy to the clipboard"),
        ("File","Save to a folder"), ("Cloud","Save to OneDrive / Dropbox / Google Drive"),
    };

    private readonly CapturePreset _p;
    /// <summary>
    /// Set only by ShowModal. Decides whether Save ends the dialog through DialogResult or closes a
    /// window shown without ShowDialog.
    /// </summary>
    private bool IsModal;
    internal readonly TextBox NameBox, WidthBox, HeightBox, DelayBox, FolderBox;
    internal readonly ComboBox ModeCombo, AreaCombo, OutputCombo, FormatCombo;
    internal readonly CheckBox CursorCheck, InfoCheck, BorderCheck, ShadowCheck, RoundedCheck, TornCheck;
    internal readonly HotkeyBox Shortcut;
    internal readonly Button SaveButton;

    /// <summary>
    /// When no width is given, NaN leaves the box at auto width and stretches it across the row.
    /// With a width, the box keeps that width and aligns left.
    /// </summary>
    internal static TextBox Box(string v, double w = double.NaN) => new() { Text = v, Width = w, HorizontalAlignment = double.IsNaN(w) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, Margin = new Thickness(0, 4, 8, 0) };
    /// <summary>
    /// An Id that is not in items gives FindIndex -1, which Max raises to 0. For example, a stored
    /// Mode "Foo" opens as the first entry, "Image", and is saved as "Image" by Apply.
    /// </summary>
    internal static ComboBox Combo((string Id, string Label)[] items, string selected) => new()
    {
        ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(items, i => i.Label)),
        SelectedIndex = Math.Max(0, Array.FindIndex(items, i => i.Id == selected)),
        Margin = new Thickness(0, 4, 0, 0),
    };
    internal static CheckBox Check(string t, bool v) => new() { Content = t, IsChecked = v, Margin = new Thickness(0, 6, 0, 0) };
    internal static TextBlock Label(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("Label") };

    public PresetWindow(Window? owner, CapturePreset preset)
    {
        Theme.Dress(this);
        _p = preset;
        Title = "Capture preset"; Width = 520; Height = 720; MinHeight = 420;
        // The owner is attached only while it is visible, so an owner that is hidden or not yet
        // shown does not position the window. Otherwise the window centres on the screen.
        if (owner is not null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        NameBox = Box(preset.Name);
        ModeCombo = Combo(Modes, preset.Mode);
        AreaCombo = Combo(Areas, preset.Area);
        WidthBox = Box(preset.Width.ToString(), 90);
        HeightBox = Box(preset.Height.ToString(), 90);
        DelayBox = Box(preset.Delay.ToString(), 90);
        CursorCheck = Check("Include the mouse pointer (as a movable object)", preset.Cursor);
        InfoCheck = Check("Add capture info (date, app, web address)", preset.CaptureInfo);
        BorderCheck = Check("Border", preset.Border); ShadowCheck = Check("Shadow", preset.Shadow);
        RoundedCheck = Check("Rounded corners", preset.Rounded); TornCheck = Check("Torn edge", preset.TornEdge);
        OutputCombo = Combo(Outputs, preset.Output);
        FolderBox = Box(preset.Folder ?? "");
        // The selection is matched by string. A stored format outside this list leaves nothing
        // selected, and Apply then saves "png".
        FormatCombo = new ComboBox { ItemsSource = new[] { "png", "jpg", "webp", "pdf", "gif", "tif" }, SelectedItem = preset.Format, Width = 110, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        Shortcut = new HotkeyBox(preset.Hotkey) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };

        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(WidthBox);
        size.Children.Add(new TextBlock { Text = "×", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 0) });
        size.Children.Add(HeightBox);
        size.Children.Add(new TextBlock { Text = "pixels (for “Exact size”)", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush("Muted"), Margin = new Thickness(0, 4, 0, 0) });

        var folderBtn = new Button { Content = "Choose…", Margin = new Thickness(0, 4, 0, 0) };
        folderBtn.Click += (_, _) => { var f = Prompt.Folder(this, "Save captures to"); if (f is not null) FolderBox.Text = f; };
        // The button is docked right and FolderBox, added last, fills the remaining width by
        // DockPanel's last-child fill.
        var folderRow = new DockPanel(); folderRow.Children.Add(folderBtn); folderRow.Children.Add(FolderBox); DockPanel.SetDock(folderBtn, Dock.Right);

        var panel = new StackPanel { Margin = new Thickness(18, 4, 18, 16) };
        panel.Children.Add(Label("NAME")); panel.Children.Add(NameBox);
        panel.Children.Add(Label("CAPTURE")); panel.Children.Add(ModeCombo); panel.Children.Add(AreaCombo); panel.Children.Add(size);
        panel.Children.Add(new TextBlock { Text = "Delay (seconds)", Margin = new Thickness(0, 8, 0, 0) }); panel.Children.Add(DelayBox);
        panel.Children.Add(Label("EXTRAS (images)")); panel.Children.Add(CursorCheck); panel.Children.Add(InfoCheck);
        panel.Children.Add(Label("EFFECTS (images)")); panel.Children.Add(BorderCheck); panel.Children.Add(ShadowCheck); panel.Children.Add(RoundedCheck); panel.Children.Add(TornCheck);
        panel.Children.Add(Label("AFTER CAPTURE")); panel.Children.Add(OutputCombo);
        panel.Children.Add(new TextBlock { Text = "Folder (for “Save to a folder”; empty = Solvivan\\Exports)", Margin = new Thickness(0, 8, 0, 0) }); panel.Children.Add(folderRow);
        panel.Children.Add(new TextBlock { Text = "File type", Margin = new Thickness(0, 8, 0, 0) }); panel.Children.Add(FormatCombo);
        panel.Children.Add(Label("SHORTCUT")); panel.Children.Add(Shortcut);

        SaveButton = new Button { Content = "Save preset", IsDefault = true, Style = (Style)Application.Current.FindResource("Primary") };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        // Apply runs before the window closes, so the preset is changed only when Save is pressed.
        SaveButton.Click += (_, _) => { Apply(); if (IsModal) DialogResult = true; else Close(); };
        // In a modal dialog, IsCancel already closes the window with a false result, so only a
        // window shown without ShowDialog needs an explicit Close.
        cancel.Click += (_, _) => { if (!IsModal) Close(); };
        var buttons = new Border { Padding = new Thickness(18, 10, 18, 10), BorderThickness = new Thickness(0, 1, 0, 0), Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, SaveButton } } };
        buttons.SetResourceReference(Border.BackgroundProperty, "Panel"); buttons.SetResourceReference(Border.BorderBrushProperty, "Line");
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The button bar is added first so it takes the bottom edge, and the ScrollViewer added
        // after it fills the rest. Reversing the order would let the ScrollViewer fill the whole
        // panel.
        var root = new DockPanel(); root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        Content = root;
    }

    public bool? ShowModal() { IsModal = true; return ShowDialog(); }

    internal void Apply()
    {
        // A blank or whitespace-only name is replaced with "My preset".
        _p.Name = NameBox.Text.Trim().Length == 0 ? "My preset" : NameBox.Text.Trim();
        _p.Mode = Modes[Math.Max(0, ModeCombo.SelectedIndex)].Id;
        _p.Area = Areas[Math.Max(0, AreaCombo.SelectedIndex)].Id;
        // Text that does not parse falls back to the default, and parsed numbers are clamped. For
        // example, "20000" becomes 16000, "3" becomes 8, and "abc" becomes 1280.
        _p.Width = int.TryParse(WidthBox.Text, out var w) ? Math.Clamp(w, 8, 16000) : 1280;
        _p.Height = int.TryParse(HeightBox.Text, out var h) ? Math.Clamp(h, 8, 16000) : 720;
        // The delay is kept between 0 and 120 seconds, and unparsable text means no delay.
        _p.Delay = int.TryParse(DelayBox.Text, out var d) ? Math.Clamp(d, 0, 120) : 0;
        _p.Cursor = CursorCheck.IsChecked == true; _p.CaptureInfo = InfoCheck.IsChecked == true;
        _p.Border = BorderCheck.IsChecked == true; _p.Shadow = ShadowCheck.IsChecked == true;
        _p.Rounded = RoundedCheck.IsChecked == true; _p.TornEdge = TornCheck.IsChecked == true;
        _p.Output = Outputs[Math.Max(0, OutputCombo.SelectedIndex)].Id;
        // Empty or whitespace folder text is stored as null, which the label above the folder row
        // describes as using Solvivan\Exports.
        _p.Folder = string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim();
        _p.Format = FormatCombo.SelectedItem as string ?? "png";
        // An empty shortcut is stored as null rather than an empty string.
        _p.Hotkey = string.IsNullOrWhiteSpace(Shortcut.Text) ? null : Shortcut.Text;
    }
}
