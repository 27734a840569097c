/*
 * Builds small tool previews for favorite styles and copies a favorite onto the selection, runs
 * the zoom (0 means fit, otherwise a factor from 0.1 to 8) and keeps the zoom combo in step, turns
 * keys and Ctrl+wheel into zoom or tool changes, and shows each tool's option controls. Every zoom
 * change goes through SetZoom, which raises _syncingProps while it picks a combo item so
 * ZoomCombo_Changed ignores that selection. Edits that change the image's pixel size rerun SetZoom
 * when a fixed zoom is active, so the shown size follows the new dimensions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Clip.Model;
using Clip.Render;
using Clip.Ui;
using CaptureMode = Clip.Capture.CaptureMode;

namespace Clip.Editor;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Draws a 56×34 preview for the tool that is active now, not for any kind stored in the
    /// favorite, using the favorite's color, stroke, opacity and shadow.
    /// </summary>
    private FrameworkElement QuickPreview(Clip.Ai.FavoriteStyle f)
    {
        Brush brush = Renderer.BrushOf(f.Color, 1);
        // Scales the stroke by 0.6 and clamps it to 1.2–5.5 so it fits the icon, e.g. stroke 10
        // gives 6, then 5.5, and stroke 1 gives 0.6, then 1.2.
        double stroke = Math.Clamp(f.Stroke * 0.6, 1.2, 5.5);
        var icon = new Canvas { Width = 56, Height = 34, Opacity = f.Opacity };
        if (f.Shadow)
        {
            icon.Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1.5, Opacity = 0.45 };
        }
        switch (Surface.Tool)
        {
            case Tool.Arrow:
                icon.Children.Add(new System.Windows.Shapes.Line { X1 = 46, Y1 = 6, X2 = 14, Y2 = 28, Stroke = brush, StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round });
                var head = new System.Windows.Shapes.Polygon { Fill = brush };
                // Two head corners move right by the stroke width, so a thicker line gets a wider
                // head that still covers its end.
                head.Points = new PointCollection { new Point(8, 32), new Point(12 + stroke, 20), new Point(20 + stroke, 28) };
                icon.Children.Add(head);
                break;
            case Tool.Line:
            case Tool.Pen:
                // Pen shows a curved path and Line a straight diagonal; both get round caps.
                icon.Children.Add(new System.Windows.Shapes.Path
                {
                    Stroke = brush,
                    StrokeThickness = stroke,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Data = Geometry.Parse(Surface.Tool == Tool.Pen ? "M6,24 C16,4 26,32 36,14 S48,10 50,20" : "M6,28 L50,6"),
                });
                break;
            case Tool.Highlight:
                icon.Children.Add(new System.Windows.Shapes.Rectangle { Width = 46, Height = 14, Fill = brush, Opacity = 0.55, RadiusX = 2, RadiusY = 2, Margin = new Thickness(5, 10, 0, 0) });
                break;
            case Tool.Ellipse:
            case Tool.Spotlight:
                icon.Children.Add(new System.Windows.Shapes.Ellipse { Width = 44, Height = 26, Stroke = brush, StrokeThickness = stroke, Margin = new Thickness(6, 4, 0, 0) });
                break;
            case Tool.Text:
                // Font size is 0.75 of the favorite's, clamped to 12–26, e.g. 20 gives 15 and 40
                // gives 26.
                icon.Children.Add(new TextBlock
                {
                    Text = "Aa",
                    Foreground = brush,
                    FontSize = Math.Clamp(f.FontSize * 0.75, 12, 26),
                    FontWeight = f.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontFamily = new FontFamily(Renderer.TextFont),
                    Margin = new Thickness(10, 0, 0, 0),
                });
                break;
            case Tool.Step:
                var badge = new Grid { Width = 26, Height = 26, Margin = new Thickness(15, 4, 0, 0) };
                badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = brush });
                // Shows the label for step number 1 in the favorite's numbering format.
                badge.Children.Add(new TextBlock { Text = Annotation.StepLabel(1, f.StepFormat), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                icon.Children.Add(badge);
                break;
            case Tool.Callout:
                icon.Children.Add(new System.Windows.Shapes.Path { Fill = brush, Data = Geometry.Parse("M8,4 H48 Q52,4 52,8 V20 Q52,24 48,24 H24 L14,32 L16,24 H8 Q4,24 4,20 V8 Q4,4 8,4 Z") });
                break;
            case Tool.Stamp:
                // A glyph that contains ':' is shown as a plain star.
                icon.Children.Add(new TextBlock { Text = f.Glyph.Contains(':') ? "★" : f.Glyph, Foreground = brush, FontSize = 22, FontFamily = new FontFamily("Segoe UI Symbol"), Margin = new Thickness(17, 1, 0, 0) });
                break;
            case Tool.Redact:
                // Fifteen cells in 3 rows of 5 mimic pixelation; blackout fills every cell black.
                var pixel = new System.Windows.Controls.Primitives.UniformGrid { Rows = 3, Columns = 5, Width = 46, Height = 26, Margin = new Thickness(5, 4, 0, 0) };
                for (int i = 0; i < 15; i++)
                {
                    pixel.Children.Add(new System.Windows.Shapes.Rectangle
                    {
                        Fill = new SolidColorBrush(f.Redact == RedactStyle.Blackout ? Colors.Black :
                            Color.FromRgb((byte)(110 + i * 7 % 90), (byte)(120 + i * 13 % 80), (byte)(140 + i * 5 % 70))),
                    });
                }
                if (f.Redact == RedactStyle.Blur)
                {
                    pixel.Effect = new BlurEffect { Radius = 4 };
                }
                icon.Children.Add(pixel);
                break;
            default:
                // Covers Rect, Shape and every tool without its own case; Shape gets corner radius
                // 7, the others 2.
                icon.Children.Add(new System.Windows.Shapes.Rectangle { Width = 44, Height = 26, Stroke = brush, StrokeThickness = stroke, RadiusX = Surface.Tool == Tool.Shape ? 7 : 2, RadiusY = Surface.Tool == Tool.Shape ? 7 : 2, Margin = new Thickness(6, 4, 0, 0) });
                break;
        }
        return icon;
    }

    /// <summary>
    /// ApplyFavorite runs first so Surface.Style holds the favorite, then each selected annotation
    /// takes only what fits its kind, and the quick-style row is rebuilt.
    /// </summary>
    internal void ApplyQuickStyle(Clip.Ai.FavoriteStyle f)
    {
        ApplyFavorite(f);
        // Read after ApplyFavorite so the lambda copies the favorite's values.
        var style = Surface.Style;
        Surface.ApplyToSelection(a =>
        {
            // Redactions take only the redact style; Fill annotations are left untouched.
            if (a.Kind == ShapeKind.Redact)
            {
                a.Redact = style.Redact;
                return;
            }
            if (a.Kind == ShapeKind.Fill)
            {
                return;
            }
            a.Color = style.Color;
            a.Stroke = style.Stroke;
            a.Opacity = style.Opacity;
            a.Shadow = style.Shadow;
            a.Bold = style.Bold;
            // Only these text-bearing kinds take the font size.
            if (a.Kind is ShapeKind.Text or ShapeKind.Step or ShapeKind.Callout)
            {
                a.FontSize = style.FontSize;
            }
        });
        RebuildQuickStyles();
    }

    /// <summary>
    /// 0 means fit to the window; any other value is the factor applied to the image's pixel size.
    /// </summary>
    internal double ZoomLevel { get; private set; }

    internal void SetZoom(double z)
    {
        // Zero or negative means fit; other values are clamped, e.g. 0.05 becomes 0.1 and 12
        // becomes 8.
        ZoomLevel = z <= 0 ? 0 : Math.Clamp(z, 0.1, 8);
        if (ZoomLevel == 0)
        {
            ZoomScroll.HorizontalScrollBarVisibility = ZoomScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // In fit mode the zoom host only shrinks and sizes itself from layout, so a small
            // image is never enlarged and no scrollbars appear.
            Zoom.StretchDirection = StretchDirection.DownOnly;
            Zoom.Width = Zoom.Height = double.NaN;
        }
        else
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            ZoomScroll.HorizontalScrollBarVisibility = ZoomScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Zoom.StretchDirection = StretchDirection.Both;
            // Converts image pixels to device-independent units, e.g. 1920 px at zoom 1 on a 1.5
            // DPI scale gives a width of 1280.
            Zoom.Width = _doc.Original.PixelWidth * ZoomLevel / dpi.DpiScaleX;
            Zoom.Height = _doc.Original.PixelHeight * ZoomLevel / dpi.DpiScaleY;
        }
        // Stops ZoomCombo_Changed from calling SetZoom again while the item is picked below.
        _syncingProps = true;
        // Tags are parsed with the invariant culture and matched within 0.001.
        var match = ZoomCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Math.Abs(double.Parse((string)i.Tag!, System.Globalization.CultureInfo.InvariantCulture) - ZoomLevel) < 0.001);
        if (match is null)
        {
            // Removes any earlier custom item first, so at most one exists, e.g. level 1.56 adds
            // "156%".
            ZoomCombo.Items.Cast<ComboBoxItem>().Where(i => i.Name == "custom").ToList().ForEach(i => ZoomCombo.Items.Remove(i));
            match = new ComboBoxItem { Content = $"{ZoomLevel * 100:0}%", Tag = ZoomLevel.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = "custom" };
            ZoomCombo.Items.Add(match);
        }
        ZoomCombo.SelectedItem = match;
        _syncingProps = false;
    }

    /// <summary>
    /// Factor at which the image is really shown, e.g. 640 DIP wide at DPI 1.5 for a 1920 px image
    /// gives 0.5; 0 until the surface has a width.
    /// </summary>
    internal double ShownScale => Surface.ActualWidth <= 0 ? 0 : Zoom.ActualWidth * VisualTreeHelper.GetDpi(this).DpiScaleX / _doc.Original.PixelWidth;

    private void ZoomCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Surface can be null while the window is still being built, when the combo already raises
        // selection events.
        if (_syncingProps || Surface is null || ZoomCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }
        SetZoom(double.Parse(tag, System.Globalization.CultureInfo.InvariantCulture));
    }

    private void Canvas_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }
        e.Handled = true;
        // In fit mode zooming starts from the scale actually shown, never below 0.1.
        double cur = ZoomLevel == 0 ? Math.Max(0.1, ShownScale) : ZoomLevel;
        // Steps by 1.25 in or 0.8 out and rounds to two places, e.g. 1 gives 1.25, then 1.56, and
        // back out 1.248 rounds to 1.25.
        SetZoom(Math.Round(cur * (e.Delta > 0 ? 1.25 : 0.8), 2));
    }

    // ----- toolbar navigation buttons -----

    private void LibraryNav_Click(object sender, RoutedEventArgs e) => _service?.ShowLibrary?.Invoke();

    private void CaptureNav_Click(object sender, RoutedEventArgs e)
    {
        // Uses the service's capture view when one is set, else starts an image capture directly.
        if (_service?.ShowCapture is { } show)
        {
            show();
        }
        else
        {
            _service?.Run(CaptureMode.Image, false);
        }
    }

    private void RecentToggle_Click(object sender, RoutedEventArgs e)
    {
        // Saves the choice; the bar is shown only when it is enabled and has at least one item.
        var s = global::Clip.Ai.AiSettings.Load();
        s.EditorShowRecent = RecentToggle.IsChecked == true;
        s.Save();
        RecentBar.Visibility = s.EditorShowRecent && Recent.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Size_Click(object sender, MouseButtonEventArgs e) => ResizeImage();

    internal void ResizeImage()
    {
        // A null answer means the prompt was dismissed and nothing changes.
        string? spec = Dialogs.Prompt(this, "Resize image",
            $"New size, e.g. 50%, 1200 (width) or 1200x800. Now {_doc.Original.PixelWidth}×{_doc.Original.PixelHeight}.", "50%");
        if (spec is null)
        {
            return;
        }
        bool ok = true;
        // The resize runs inside ImageEdit; when the spec cannot be used the step is undone and a
        // hint is shown.
        Surface.ImageEdit(d => ok = ImageOps.Resize(d, spec));
        if (!ok)
        {
            Surface.Undo();
            SetStatus("Type a size like 50%, 1200 or 1200x800.");
            return;
        }
        SetStatus($"Resized to {_doc.Original.PixelWidth}×{_doc.Original.PixelHeight}.");
        // Only a fixed zoom holds a size from the old pixel count; fit mode adjusts through
        // layout.
        if (ZoomLevel > 0)
        {
            SetZoom(ZoomLevel);
        }
    }

    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // Ctrl shortcuts are skipped while a text box has focus so typing there is not taken;
        // Ctrl+0 fits and Ctrl+1 shows 100%.
        if (Keyboard.Modifiers == ModifierKeys.Control && Keyboard.FocusedElement is not TextBox)
        {
            double cur = ZoomLevel == 0 ? Math.Max(0.1, ShownScale) : ZoomLevel;
            double? z = e.Key switch
            {
                Key.D0 or Key.NumPad0 => 0,
                Key.D1 or Key.NumPad1 => 1,
                Key.Add or Key.OemPlus => Math.Round(cur * 1.25, 2),
                Key.Subtract or Key.OemMinus => Math.Round(cur * 0.8, 2),
                _ => null,
            };
            if (z is { } level)
            {
                SetZoom(level);
                e.Handled = true;
                return;
            }
        }
        // Single-letter tool keys need no modifiers and no focused text box.
        if (Keyboard.FocusedElement is TextBox || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }
        // Each tag must equal a radio button's Tag and a Tool name, because Tool_Checked parses it
        // with Enum.Parse.
        string? tag = e.Key switch
        {
            Key.V => "Select",
            Key.A => "Arrow",
            Key.L => "Line",
            Key.R => "Rect",
            Key.E => "Ellipse",
            Key.H => "Highlight",
            Key.P => "Pen",
            Key.T => "Text",
            Key.N => "Step",
            Key.M => "Magnify",
            Key.B => "Redact",
            Key.C => "Crop",
            Key.S => "Move",
            Key.X => "Replace",
            Key.K => "Callout",
            Key.U => "Shape",
            Key.O => "CutOut",
            _ => null,
        };
        if (tag is not null)
        {
            SelectTool(tag);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only checks the matching radio button; the surface tool is set in Tool_Checked from the same
    /// Tag.
    /// </summary>
    private void SelectTool(string tag)
    {
        foreach (var rb in Tools.Children.OfType<RadioButton>())
        {
            if ((string?)rb.Tag == tag)
            {
                rb.IsChecked = true;
            }
        }
    }

    private void HighlightSwatch()
    {
        // Every child is cast to Button; the one whose Tag equals the style color string gets the
        // accent border.
        foreach (Button sw in Swatches.Children)
        {
            sw.BorderBrush = (string)sw.Tag == Surface.Style.Color ? (Brush)FindResource("Accent") : Brushes.Transparent;
        }
    }

    private void HighlightStamp()
    {
        foreach (Button b in Stamps.Children)
        {
            b.Background = (string)b.Tag == Surface.Style.Glyph ? (Brush)FindResource("AccentSoft") : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Parses the radio button's Tag into the tool, sets the cursor, shows only the option controls
    /// that tool uses and refreshes the tool UI and quick styles.
    /// </summary>
    private void Tool_Checked(object sender, RoutedEventArgs e)
    {
        if (Surface is null || sender is not RadioButton rb || rb.Tag is not string tag)
        {
            return;
        }
        Surface.Tool = Enum.Parse<Tool>(tag);
        Surface.Cursor = Surface.Tool == Tool.Select ? Cursors.Arrow : Cursors.Cross;
        Stamps.Visibility = Surface.Tool == Tool.Stamp ? Visibility.Visible : Visibility.Collapsed;
        // Shown for Select too, so a selected redaction's style can still be changed.
        RedactCombo.Visibility = Surface.Tool is Tool.Select or Tool.Redact ? Visibility.Visible : Visibility.Collapsed;
        StepCombo.Visibility = Surface.Tool == Tool.Step ? Visibility.Visible : Visibility.Collapsed;
        ArrowCombo.Visibility = Surface.Tool == Tool.Arrow ? Visibility.Visible : Visibility.Collapsed;
        ShapeCombo.Visibility = Surface.Tool == Tool.Shape ? Visibility.Visible : Visibility.Collapsed;
        SpotCombo.Visibility = Surface.Tool == Tool.Spotlight ? Visibility.Visible : Visibility.Collapsed;
        SeamCombo.Visibility = Surface.Tool == Tool.CutOut ? Visibility.Visible : Visibility.Collapsed;
        // Spotlight and Redact share the redact style: it follows the combo that is showing.
        Surface.Style.Redact = Surface.Tool != Tool.Spotlight ? RedactChoice
            : (SpotCombo.SelectedItem as ComboBoxItem)?.Tag as string == "blur" ? RedactStyle.Blur : RedactStyle.Blackout;
        FillCheck.Visibility = Surface.Tool is Tool.Rect or Tool.Ellipse or Tool.Shape ? Visibility.Visible : Visibility.Collapsed;
        SyncToolUi();
        RebuildQuickStyles();
        // The two status chains are separate ifs; only one can match because a single tool is
        // active.
        if (Surface.Tool == Tool.CutOut)
        {
            SetStatus("Cut out: drag across the strip to remove. Wide removes rows, tall removes columns. The rest is joined with the seam style.");
        }
        else if (Surface.Tool == Tool.Callout)
        {
            SetStatus("Callout: press on what it should point at, drag to where the bubble goes, then type.");
        }
        if (Surface.Tool == Tool.Move)
        {
            SetStatus("Smart Move: click a button, icon or line of text, or drag around anything, then drag it where you want. Delete removes it.");
        }
        else if (Surface.Tool == Tool.Replace)
        {
            SetStatus("Text Replace: click any text in the screenshot to retype it. Double-click it later to change it again.");
        }
        // Returns focus to the surface so the next keys and drags reach it.
        Surface.Focus();
    }

    /// <summary>
    /// Reads every option combo into the style, falling back to a default tag when none is picked,
    /// then copies each value only onto selected annotations of the kinds that use it.
    /// </summary>
    private void Style_Changed(object sender, RoutedEventArgs e)
    {
        if (Surface is null || _syncingProps)
        {
            return;
        }
        var s = Surface.Style;
        s.ArrowStyle = (ArrowCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "end";
        s.ShapeName = (ShapeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "rounded";
        s.Seam = (SeamCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "torn";
        s.Filled = FillCheck.IsChecked == true;
        bool spotBlur = (SpotCombo.SelectedItem as ComboBoxItem)?.Tag as string == "blur";
        if (Surface.Selected is { } sel)
        {
            Surface.ApplyToSelection(a =>
            {
                if (a.Kind == ShapeKind.Arrow)
                {
                    a.ArrowStyle = s.ArrowStyle;
                }
                // Shape name is copied only when the shape combo raised the event, so toggling
                // fill does not overwrite a selected shape's form.
                if (a.Kind == ShapeKind.Shape && sender == ShapeCombo)
                {
                    a.ShapeName = s.ShapeName;
                }
                if (a.Kind is ShapeKind.Rect or ShapeKind.Ellipse or ShapeKind.Shape)
                {
                    a.Filled = s.Filled;
                }
                if (a.Kind == ShapeKind.Spotlight)
                {
                    a.Redact = spotBlur ? RedactStyle.Blur : RedactStyle.Blackout;
                }
            });
        }
        // The style's redact value follows the spotlight combo only while that tool is active;
        // otherwise it stays as Tool_Checked set it.
        if (Surface.Tool == Tool.Spotlight)
        {
            s.Redact = spotBlur ? RedactStyle.Blur : RedactStyle.Blackout;
        }
    }

    internal ContextMenu? ImageMenu { get; private set; }

    /// <summary>
    /// Builds a fresh menu on each click; each item runs its action and then reapplies a fixed
    /// zoom, since rotations and resizes can change the image size.
    /// </summary>
    private void Image_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ImageBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Add(string text, Action act)
        {
            var mi = new MenuItem { Header = text };
            mi.Click += (_, _) => { act(); if (ZoomLevel > 0) { SetZoom(ZoomLevel); } };
            menu.Items.Add(mi);
        }
        Add("Rotate right 90°", RotateClockwise);
        Add("Rotate left 90°", RotateCounterClockwise);
        Add("Rotate 180°", RotateHalfTurn);
        Add("Flip horizontally", FlipHorizontal);
        Add("Flip vertically", FlipVertical);
        menu.Items.Add(new Separator());
        Add("Resize image…", () => ResizeImage());
        Add("Cut out a strip…", () => StartCutOut());
        Add("Remove background (transparent)", () => RemoveBackground());
        menu.Items.Add(new Separator());
        Add("Make everything movable (Smart Move)", () => SeparateElements());
        Add("Add capture info (date, app, web address)", () => AddCaptureInfo());
        // Keeps the open menu reachable through ImageMenu.
        ImageMenu = menu;
        menu.IsOpen = true;
    }
}
