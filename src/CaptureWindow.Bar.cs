// The bar: its parts, its look, dragging, placing and closing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Clip.Ai;
using Clip.Recording;
using Clip.Ui;
using Path = System.Windows.Shapes.Path;
using WpfControls = System.Windows.Controls;

namespace Clip;

public sealed partial class CaptureWindow : Window
{
    private readonly CaptureService _service;
    private CaptureSetup _setup;
    private readonly Button _capture;
    private readonly TextBlock _captureText;
    private readonly Border _captureFace;
    private readonly StackPanel _pics;
    private readonly StackPanel _vids;
    private readonly Ellipse _recDot;

    public bool AllowClose { get; set; }

    internal CaptureSetup Setup => _setup;
    internal Button CaptureButton => _capture;
    internal string CaptureLabel => _captureText.Text;
    internal Dictionary<string, Button> ModeButtons { get; }
    internal Button MoreButton { get; }
    internal Button OptionsButton { get; }
    internal Button CloseButton { get; }
    internal Button ScreenshotButton { get; }
    internal Button VideoButton { get; }
    internal Button EditorButton { get; }
    internal Button CameraTile { get; }
    internal Button TimerTile { get; }
    internal bool Dragged { get; set; }
    internal Button MicTile { get; }
    internal bool VideoKind => Find(CurrentMode).Video;
    internal ContextMenu? OptionsMenu { get; private set; }
    internal ContextMenu? MoreMenu { get; private set; }

    /// <summary>The small round close button in the bar's corner.</summary>
    private Button CornerClose()
    {
        // The close button gets a hand-built template, so it has no default button chrome: only a
        // round themed face holding a stroked cross. The brushes are resource references, not
        // fixed values, so they follow a change of theme while the bar is open.
        var template = new ControlTemplate(typeof(Button));
        var face = new FrameworkElementFactory(typeof(Border), "bd");
        face.SetResourceReference(Border.BackgroundProperty, "Panel");
        face.SetResourceReference(Border.BorderBrushProperty, "Line");
        face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        var cross = new FrameworkElementFactory(typeof(Path));
        cross.SetValue(Path.DataProperty, Geometry.Parse("M4.75,4.75 L9.25,9.25 M9.25,4.75 L4.75,9.25"));
        cross.SetValue(Shape.StretchProperty, Stretch.None);
        cross.SetResourceReference(Shape.StrokeProperty, "Muted");
        cross.SetValue(Shape.StrokeThicknessProperty, 1.4);
        cross.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        cross.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        face.AppendChild(cross);
        template.VisualTree = face;
        // FindResource throws when a key is missing, so the window's resources must hold both
        // SoftShadow and FocusRing before this runs.
        var button = new Button
        {
            Width = 16,
            Height = 16,
            Template = template,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 6, 0, 0),
            ToolTip = L.T("Put the bar away (Esc). Print Screen and holding down the left mouse button keep working"),
            Effect = (Effect)FindResource("SoftShadow"),
            FocusVisualStyle = (Style)FindResource("FocusRing")
        };
        // The face has no text, so this name is what screen readers announce.
        AutomationProperties.SetName(button, "Close");
        return button;
    }

    /// <summary>No camera on this device: no camera tile.</summary>
    private async Task HideCameraIfNoneAsync()
    {
        // CameraBubble.AvailableAsync decides whether a camera exists. Any exception is swallowed,
        // so the tile is collapsed only on a clear false answer.
        try
        {
            if (!await CameraBubble.AvailableAsync())
                CameraTile.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // A failed check leaves the tile where it is.
        }
    }

    /// <summary>A small coloured dot with a glyph that shows on hover.</summary>
    private static Button Light(Color color, string glyph, string tip)
    {
        // A small themed dot is drawn as a grid holding the filled circle, with the glyph path on
        // top of it.
        var template = new ControlTemplate(typeof(Button));
        var grid = new FrameworkElementFactory(typeof(Grid));
        var dot = new FrameworkElementFactory(typeof(Ellipse), "dot");
        dot.SetValue(Shape.FillProperty, new SolidColorBrush(color));
        dot.SetValue(Shape.StrokeProperty, new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)));
        dot.SetValue(Shape.StrokeThicknessProperty, 0.7);
        grid.AppendChild(dot);
        var mark = new FrameworkElementFactory(typeof(Path), "mark");
        mark.SetValue(Path.DataProperty, Geometry.Parse(glyph));
        mark.SetValue(Shape.StretchProperty, Stretch.None);
        mark.SetValue(Shape.StrokeProperty, new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)));
        mark.SetValue(Shape.StrokeThicknessProperty, 1.4);
        mark.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        mark.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        mark.SetValue(UIElement.OpacityProperty, 0.55);
        grid.AppendChild(mark);
        template.VisualTree = grid;
        // This trigger watches Tag, not IsMouseOver. The glyph brightens from 0.55 to full opacity
        // only while the button's Tag is "hover". The setter target names must match the factory
        // names "dot" and "mark".
        var hover = new Trigger { Property = FrameworkElement.TagProperty, Value = "hover" };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 1d, "mark"));
        template.Triggers.Add(hover);
        // While pressed, the dot dims to 0.75 opacity, and the glyph keeps whatever opacity it
        // has.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "dot"));
        template.Triggers.Add(pressed);
        return new Button
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Template = template,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Border Divider()
    {
        // A one-pixel vertical rule, 22 high, coloured from the Line resource, with 4 pixels of
        // space on each side.
        var line = new Border { Width = 1, Height = 22, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        line.SetResourceReference(Border.BackgroundProperty, "Line");
        return line;
    }

    /// <summary>A tile of the mode row: icon over label.</summary>
    private Button ModeButton(Mode m)
    {
        // The icon is centred over a 10-point label. The label is trimmed with an ellipsis when a
        // translation is too long for the tile.
        var icon = Icons.Make(m.Icon, 16, 1.6);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var label = new TextBlock
        {
            Text = L.T(m.Label),
            FontSize = 10,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Tag carries the mode Id, the same key ModeButtons uses and the one Refresh compares
        // against.
        var button = new Button
        {
            Style = (Style)FindResource("Btn"),
            MinWidth = 44,
            Height = 38,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(1, 0, 1, 0),
            Tag = m.Id
        };
        var face = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        face.Children.Add(icon);
        face.Children.Add(label);
        button.Content = face;
        button.ToolTip = L.T(m.Tip);
        // The tooltip is translated, but the automation name is the untranslated m.Label.
        AutomationProperties.SetName(button, m.Label);
        return button;
    }

    /// <summary>Screenshot or Video: the two buttons that switch the kind of capture.</summary>
    private Button KindButton(string icon, string text, bool video)
    {
        // A wide, flat button. DressKind later sets its background, foreground and shadow to show
        // whether it is the selected kind.
        var button = new Button
        {
            Style = (Style)FindResource("Btn"),
            Height = 30,
            Padding = new Thickness(10, 0, 12, 0),
            Margin = new Thickness(0)
        };
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(Icons.Make(icon, 16, 1.6));
        face.Children.Add(new TextBlock
        {
            Text = L.T(text),
            FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = face;
        // The tooltip names the S and V keys that BarKeyDown handles.
        button.ToolTip = video ? L.T("Record a video  (V)") : L.T("Take a screenshot  (S)");
        AutomationProperties.SetName(button, text);
        // SelectKind does nothing when this kind is already selected, so a click on the selected
        // button changes nothing.
        button.Click += (_, _) => SelectKind(video);
        return button;
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        // The loop climbs from d to the root. VisualTreeHelper.GetParent throws for objects that
        // are not Visual or Visual3D, such as a Run inside a TextBlock, so those objects climb
        // through the logical tree instead.
        for (var at = d; at != null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(at)
                 : LogicalTreeHelper.GetParent(at))
        {
            // d itself counts, so a press directly on a button returns that button.
            if (at is T found) return found;
        }
        return null;
    }

    private void DressKind(Button b, bool on)
    {
        // The selected kind gets the panel background, the accent foreground and the soft shadow.
        // The other kind stays transparent and flat.
        if (on)
        {
            b.SetResourceReference(Control.BackgroundProperty, "Panel");
            b.SetResourceReference(Control.ForegroundProperty, "AccentOn");
            b.Effect = (Effect)FindResource("SoftShadow");
            return;
        }
        // Setting a plain value replaces the resource reference that was set while the button was
        // on.
        b.Background = Brushes.Transparent;
        b.SetResourceReference(Control.ForegroundProperty, "Ink");
        b.Effect = null;
    }

    private static void Highlight(Button b, bool on)
    {
        // The tile is either on or off. Both states use resource references, so either one follows
        // the theme.
        b.SetResourceReference(Control.BackgroundProperty, on ? "AccentSoft" : "Panel");
        b.SetResourceReference(Control.ForegroundProperty, on ? "AccentOn" : "Ink");
    }

    /// <summary>Back where it was, if enough of it is still on a screen; else bottom centre.</summary>
    private void Place(string? saved)
    {
        // saved has the form "left,top", written by SaveBounds in invariant culture. Null, empty
        // or unparsable text falls through to the bottom-centre placement.
        var parts = (saved ?? "").Split(',');
        var inv = CultureInfo.InvariantCulture;
        if (parts.Length >= 2
            && double.TryParse(parts[0], NumberStyles.Float, inv, out var left)
            && double.TryParse(parts[1], NumberStyles.Float, inv, out var top))
        {
            // The bar's saved rectangle, at its current ActualWidth and ActualHeight, is clipped
            // to the virtual screen that spans every monitor.
            var seen = Rect.Intersect(
                new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight),
                new Rect(left, top, ActualWidth, ActualHeight));
            // More than 120 by 30 pixels must stay visible. For example, a 600-wide bar saved at
            // left -500 on a screen starting at 0 shows only 100 pixels, so it moves to bottom
            // centre. When ActualWidth is still 0, this check always fails.
            if (!seen.IsEmpty && seen.Width > 120 && seen.Height > 30)
            {
                Left = left;
                Top = top;
                return;
            }
        }
        // The fallback centres the bar horizontally in the work area and sets it 20 pixels above
        // the work area's bottom edge.
        var area = Theme.WorkArea();
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 20;
    }

    internal void SaveBounds()
    {
        // Nothing is saved while the window is minimised or maximised, before it has a width, or
        // while Left is NaN. Otherwise a meaningless position would be stored.
        if (WindowState != WindowState.Normal || ActualWidth <= 0 || double.IsNaN(Left)) return;
        var inv = CultureInfo.InvariantCulture;
        // The values are rounded to whole pixels and written in invariant culture, so Place's
        // invariant parse reads them back on any locale.
        SetPref(st => st.CaptureBounds = Math.Round(Left).ToString(inv) + "," + Math.Round(Top).ToString(inv));
    }

    internal async Task CaptureAsync()
    {
        // Saving first stores the current setup before the capture runs.
        Save();
        // The service gets a Copy() of the setup, not _setup itself. Only a video mode sets
        // StartAtOnce.
        var setup = _setup.Copy();
        setup.StartAtOnce = Find(CurrentMode).Video;
        await _service.RunSetupAsync(setup);
        // After the run, the bar takes up any toggles the All-in-One panel saved during it.
        TakeUpToggles();
    }

    /// <summary>The All-in-One panel saves its toggles itself: the bar takes them up, so its next
    /// save keeps them.</summary>
    internal void TakeUpToggles()
    {
        CaptureService.PanelToggles(_setup);
        Refresh();
    }

    private void CameraClick(object? s, RoutedEventArgs e)
    {
        // Each toggle flips one flag, saves and redraws. The microphone tile below works the same
        // way.
        _setup.Camera = !_setup.Camera;
        Save();
        Refresh();
    }

    private void MicClick(object? s, RoutedEventArgs e)
    {
        _setup.Microphone = !_setup.Microphone;
        Save();
        Refresh();
    }

    /// <summary>Off, 3, 5, 10 seconds, then off again.</summary>
    private void TimerClick(object? s, RoutedEventArgs e)
    {
        // This cycles through off, 3, 5, 10 and back to off. When the delay is on with 3 seconds,
        // 3 is below 5 and becomes 5. From 5 it becomes 10. From 10 it becomes 0, which turns the
        // delay off. Any value below 5, such as 4, becomes 5.
        var next = !_setup.Delay ? 3 : _setup.DelaySeconds switch { < 5 => 5, < 10 => 10, _ => 0 };
        _setup.Delay = next > 0;
        // When the timer goes off, DelaySeconds keeps its last value, which is 10 after a full
        // cycle.
        if (next > 0) _setup.DelaySeconds = next;
        Save();
        Refresh();
    }

    private void OptionsClick(object? s, RoutedEventArgs e)
    {
        ShowOptions();
    }

    private void LibraryClick(object? s, RoutedEventArgs e)
    {
        // ShowLibrary may be null, and then the click does nothing.
        _service.ShowLibrary?.Invoke();
    }

    private void OptionsTileClick(object? s, RoutedEventArgs e)
    {
        ShowOptions();
    }

    /// <summary>
    /// This is an async void handler, so an exception thrown by CaptureAsync is not caught here.
    /// </summary>
    private async void CaptureClick(object? s, RoutedEventArgs e)
    {
        await CaptureAsync();
    }

    /// <summary>A press on a button is that button's; anywhere else drags the bar.</summary>
    private void BarMouseDown(object? s, MouseButtonEventArgs e)
    {
        // The press is ignored when it lands on a button or anywhere inside one, so the button
        // keeps its click.
        if (e.OriginalSource is DependencyObject d && FindParent<ButtonBase>(d) != null) return;
        // DragMove returns only after the mouse button is released. It throws
        // InvalidOperationException when the left button is not down, and that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
        // Saving after the drag keeps the new spot for the next Place.
        SaveBounds();
    }

    private void CloseClick(object? s, RoutedEventArgs e)
    {
        // The window is only hidden, not closed, so the same bar instance shows again later.
        SaveBounds();
        Hide();
    }

    private void WindowClosing(object? s, CancelEventArgs e)
    {
        SaveBounds();
        // The position is saved on every close attempt. While AllowClose is false, the close is
        // cancelled and the bar is hidden instead.
        if (!AllowClose) { e.Cancel = true; Hide(); }
    }

    private async void BarKeyDown(object? s, KeyEventArgs e)
    {
        // Escape calls Close, which goes through WindowClosing and so normally only hides the bar.
        if (e.Key == (System.Windows.Input.Key.Escape))
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.Key == (System.Windows.Input.Key.Enter))
        {
            e.Handled = true;
            // Enter starts the current mode, the same as clicking the capture button.
            await CaptureAsync();
            return;
        }
        // S and V flip between a screenshot and a video, from anywhere in the bar.
        if ((Keyboard.Modifiers == ModifierKeys.None)
            && e.Key is System.Windows.Input.Key.S or System.Windows.Input.Key.V)
        {
            // V selects video and S selects a screenshot. Marking the key handled stops it from
            // reaching the focused control.
            e.Handled = true;
            SelectKind(e.Key == (System.Windows.Input.Key.V));
            return;
        }
        // A digit picks that mode in the main row, left to right, screenshots or recordings.
        // Main row only, no modifiers.
        if (Keyboard.Modifiers == ModifierKeys.None
            && e.Key is >= System.Windows.Input.Key.D1 and <= System.Windows.Input.Key.D4)
        {
            // The main row of the current kind is used. Pictures have four entries (Area, Window,
            // Screen, Scrolling), so 1 to 4 work. Videos have three, so 4 finds no mode.
            List<Mode> row = Modes.Where(m => m.Video == VideoKind).ToList();
            var i = e.Key - System.Windows.Input.Key.D1;
            if (i < row.Count)
                SelectMode(row[i].Id);
            // The digit is marked handled even when it matches no mode.
            e.Handled = true;
        }
    }

    private void VisibleChanged(object? s, DependencyPropertyChangedEventArgs e)
    {
        // The tip is only rebuilt while the bar shows; Refresh rebuilds it anyway when the bar
        // changes. Shown again, the bar takes up what a held capture's panel changed meanwhile.
        if (IsVisible) TakeUpToggles();
    }
}
