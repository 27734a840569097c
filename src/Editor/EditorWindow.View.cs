using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Editor;

/// <summary>The editor's construction and the parts of its view that are built in code: the colour
/// swatches and quick styles of the theme, the stamp buttons and the crop strip.</summary>
public partial class EditorWindow : Window
{
    private readonly ClipDocument _doc;
    private readonly ClipLibrary _library;
    private readonly IAiService _givenAi;
    /// <summary>The service's AI, which follows a Settings save (RunAi opens Settings), else the one handed in.</summary>
    private IAiService _ai => _service?.Ai ?? _givenAi;
    private readonly CaptureService? _service;
    private bool _syncingProps, _loading, _dirty, _justCropped;
    private (int, int) _shownSize;
    private readonly DispatcherTimer _fxDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _statusFade = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly Dictionary<string, string> _groupTool = new();
    /// <summary>Group id → the group's button in the top bar.</summary>
    internal readonly Dictionary<string, RadioButton> GroupButtons = new();
    // The current theme's colours: the swatches and the quick styles.
    private string[] _palette = DefaultPalette;

    /// <summary>Raised after every successful save.</summary>
    public event EventHandler? Saved;

    /// <summary>How often unsaved changes to a capture that has a file are written.</summary>
    public TimeSpan AutosaveInterval
    {
        get => _autosave.Interval;
        set => _autosave.Interval = value;   // a running timer restarts with the new interval
    }

    public EditorWindow(ClipDocument doc, ClipLibrary library, IAiService ai, CaptureService? service)
    {
        InitializeComponent();
        Theme.Dress(this);
        _doc = doc;
        _library = library;
        _givenAi = ai;
        _service = service;
        _shownSize = (doc.Original.PixelWidth, doc.Original.PixelHeight);

        Surface.Document = doc;
        Surface.PromptText = () => PromptCalloutText();
        Surface.EditText = PromptEditText;
        Surface.EnsureOcr = RunOcrAsync;
        Surface.Changed += Surface_Changed;
        Surface.SelectionChanged += Surface_SelectionChanged;
        Surface.Cropped += Surface_Cropped;
        Surface.EditStarting += Surface_EditStarting;

        ShareBtn.Content = L.T("Share ▾");
        foreach (var glyph in StampGlyphs)
        {
            // A glyph with a colon (a badge or a cursor) shows its name; the rest show the symbol.
            var b = new Button { Style = (Style)FindResource("Btn"), MinWidth = 30, Height = 30, Padding = new Thickness(4, 0, 4, 0), Tag = glyph,
                                 Content = glyph.Contains(':') ? glyph[(glyph.IndexOf(':') + 1)..] : glyph, ToolTip = glyph };
            b.Click += (_, _) => StampGlyph((string)b.Tag);
            AutomationProperties.SetName(b, "Stamp " + glyph);
            Stamps.Children.Add(b);
        }
        ThemeCombo.ItemsSource = Themes.Keys.Append("Brand").ToList();

        var settings = AiSettings.Load();
        SetTheme(settings.AnnotationTheme);
        RefreshFavorites();
        LoadMeta();
        LoadEffects();
        RefreshInfo();
        ShowSidePanel(settings.EditorSidePanel);

        _fxDebounce.Tick += FxDebounce_Tick;
        _statusFade.Tick += StatusFade_Tick;
        _autosave.Tick += Autosave_Tick;
        _autosave.Start();

        Closing += OnClosing;
        PreviewKeyDown += OnShortcut;
        CommandBindings.Add(new CommandBinding(UndoCmd, Undo_Exec, Undo_Can));
        CommandBindings.Add(new CommandBinding(RedoCmd, Redo_Exec, Redo_Can));
        CommandBindings.Add(new CommandBinding(SaveCmd, Save_Exec));
        CommandBindings.Add(new CommandBinding(CopyCmd, CopyCmd_Exec));
        CommandBindings.Add(new CommandBinding(DupCmd, Dup_Exec));
        InputBindings.Add(new KeyBinding(UndoCmd, Key.Z, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(RedoCmd, Key.Y, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(SaveCmd, Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(CopyCmd, Key.C, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(DupCmd, Key.D, ModifierKeys.Control));
        Loaded += (_, _) => { BuildToolGroups(); SyncToolUi(); SetZoom(0); };
        // The weekly sign-in card stands in front of a newly opened editor.
        ContentRendered += Surface_EditStarting;

        // The surface starts with the Arrow.
        SelectTool(Surface.Tool.ToString());

        // Never larger than the work area.
        var wa = Theme.WorkArea();
        Width = Math.Min(Width, wa.Width);
        Height = Math.Min(Height, wa.Height);
    }

    /// <summary>Palette and text font of a theme. "Brand" takes the colours typed in Settings (a
    /// comma list, the first becomes the first swatch) and the brand font.</summary>
    internal void SetTheme(string name)
    {
        var (palette, font) = Themes.TryGetValue(name, out var theme) ? theme : Themes["Solvivan"];
        if (name == "Brand")
        {
            var s = AiSettings.Load();
            var brand = (s.BrandColors ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(c => System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$")).Select(c => c.ToUpperInvariant()).ToArray();
            // The brand's own colours, then dark ink and white for text on them.
            palette = brand.Length > 0 ? brand.Concat(DefaultPalette[6..].Except(brand)).ToArray() : DefaultPalette;
            font = string.IsNullOrWhiteSpace(s.BrandFont) ? "Segoe UI" : s.BrandFont.Trim();
        }
        _palette = palette;
        Renderer.TextFont = font;
        // What you draw next takes the theme's first colour unless its colour is in the theme.
        if (!palette.Contains(Surface.Style.Color)) Surface.Style.Color = palette[0];

        Swatches.Children.Clear();
        foreach (var c in palette)
        {
            var b = new Button { Style = (Style)FindResource("IconBtn"), Width = 24, Height = 24, Margin = new Thickness(1, 0, 1, 0),
                                 Padding = new Thickness(0), BorderThickness = new Thickness(2), Tag = c, ToolTip = c,
                                 Content = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = Renderer.BrushOf(c, 1),
                                                        BorderThickness = new Thickness(1) } };
            ((Border)b.Content).SetResourceReference(Border.BorderBrushProperty, "Line");
            b.Click += Swatch_Click;
            AutomationProperties.SetName(b, "Colour " + c);
            Swatches.Children.Add(b);
        }
        _syncingProps = true;
        ThemeCombo.SelectedItem = name == "Brand" || Themes.ContainsKey(name) ? name : "Solvivan";
        _syncingProps = false;
        RebuildQuickStyles();
        HighlightSwatch();
    }

    private void ThemeCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingProps || Surface is null || ThemeCombo.SelectedItem is not string name) return;
        var s = AiSettings.Load();
        s.AnnotationTheme = name;
        s.Save();
        SetTheme(name);
    }

    /// <summary>A swatch colours what you draw next and the selection, which stays selected.</summary>
    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        var c = (string)((Button)sender).Tag;
        Surface.Style.Color = c;
        Surface.ApplyToSelection(a => a.Color = c);
        HighlightSwatch();
        RebuildQuickStyles();
    }

    /// <summary>Twelve ready styles for the current tool: the theme's first six colours, each at a
    /// thin and a thick stroke. Crop has no style, so it gets a hint instead.</summary>
    internal void RebuildQuickStyles()
    {
        QuickStyles.Children.Clear();
        if (Surface.Tool == Tool.Crop)
        {
            var hint = new TextBlock { Text = L.T("Crop has no styles. Drag over the part to keep."), TextWrapping = TextWrapping.Wrap };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            QuickStyles.Children.Add(hint);
            return;
        }
        var st = Surface.Style;
        for (int i = 0; i < 12; i++)
        {
            var f = new FavoriteStyle
            {
                Tool = Surface.Tool.ToString(), Color = _palette[i / 2 % _palette.Length], Stroke = i % 2 == 0 ? 4 : 8,
                FontSize = st.FontSize, Opacity = st.Opacity, Bold = st.Bold, Shadow = st.Shadow, Redact = st.Redact,
                Glyph = st.Glyph, StepFormat = st.StepFormat,
            };
            var b = new Button { Style = (Style)FindResource("IconBtn"), Width = 64, Height = 42, Margin = new Thickness(2), Tag = f,
                                 Content = QuickPreview(f), ToolTip = $"{f.Color} · stroke {f.Stroke:0}" };
            b.Click += (_, _) => ApplyQuickStyle(f);
            AutomationProperties.SetName(b, $"Quick style {i + 1}: {f.Color}, stroke {f.Stroke:0}");
            QuickStyles.Children.Add(b);
        }
    }

    /// <summary>The crop strip: a hint while cropping, and a way back from the crop.</summary>
    private void SyncCropUi()
    {
        bool crop = Surface.Tool == Tool.Crop;
        CropHint.Visibility = crop ? Visibility.Visible : Visibility.Collapsed;
        CropHint.Text = _justCropped ? L.T("Cropped. Drag again to crop more.") : L.T("Drag over the part to keep.");
        string? reset = !crop ? null : _doc.Page.Crop != null ? "Remove crop" : _justCropped ? "Undo crop" : null;
        CropReset.Visibility = reset is null ? Visibility.Collapsed : Visibility.Visible;
        if (reset is not null) CropReset.Content = L.T(reset);
    }
}
