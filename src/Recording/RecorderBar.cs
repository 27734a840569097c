/*
 * Runs one screen recording from setup to saved file, as a topmost window that first shows an
 * options row near the capture region and then a narrow pill at the screen's right edge. The
 * constructor builds the row and wires events. Enter or Record runs Countdown, which creates the
 * ScreenRecorder, saves the chosen options, starts the cursor effects and calls ShowPill. While
 * recording, the pill's Redo adds ranges to _cuts, which Merge keeps sorted and non-overlapping
 * and Kept subtracts from the clock. FinishAsync stops the recorder, removes those ranges through
 * CutAsync when there are any in an MP4, sets Result and closes. The Closed handler closes the
 * shade, camera bubble, drawing surface, notes and other companion windows, and a 100 ms timer
 * drives the mic meter, the clock, the level line and the pill's fading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;
using Clip.Video;
using Path = System.Windows.Shapes.Path;
using WpfDataBinding = System.Windows.Data.Binding;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfInt32Rect = System.Windows.Int32Rect;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfThickness = System.Windows.Thickness;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;

namespace Clip.Recording;

/// <summary>
/// The recording bar: a row of options before recording, then a narrow pill with
/// stop, pause, redo, discard, drawing, notes and camera controls while it runs.
/// </summary>
public sealed class RecorderBar : WpfWindow
{
    /// <summary>Keeps this window out of screen captures.</summary>
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    /// <summary>
    /// The error from the last failed attempt to cut the redone parts out, or null.
    /// The whole recording was kept instead.
    /// </summary>
    internal static string LastCutError;

    /// <summary>Whether the options row is showing, rather than the recording pill.</summary>
    internal bool InOptions { get; private set; }

    /// <summary>The region this recorder is anchored to.</summary>
    internal WpfInt32Rect Region => _region;

    /// <summary>When set before Show, recording starts as soon as the bar has loaded.</summary>
    internal bool AutoStart { get; init; }

    /// <summary>
    /// The capture region in device pixels: Screen.FromPoint reads it directly, and RegionDip
    /// divides it by this window's DPI scale to get DIPs. Only SetRegion changes it after
    /// construction.
    /// </summary>
    private WpfInt32Rect _region;
    /// <summary>
    /// The file the recorder writes. It is deleted on throw-away, on a failed start, on an empty or
    /// failed capture and on an Alt+F4 close; after a cut the kept video is moved to a new path
    /// instead.
    /// </summary>
    private readonly string _outputPath;
    private readonly RecordFormat _format;
    /// <summary>
    /// Null until Countdown has started recording, so most pill handlers check it before acting.
    /// </summary>
    private ScreenRecorder _rec;

    /// <summary>
    /// The glass card that holds _body; its opacity is animated for the entrance, the countdown
    /// fade-out and the pill's fading.
    /// </summary>
    private readonly Border _card;
    /// <summary>
    /// Its content is swapped between the options row (ShowOptions) and the pill (ShowPill);
    /// RefreshTiles and the Reselect setter look inside it for tagged buttons.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// Started at the end of the constructor and stopped when finishing or closing; each tick runs
    /// Tick.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly TextBlock _time = new()
    {
        FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = WpfHorizontalAlignment.Center,
        Margin = new WpfThickness(0, 4, 0, 2),
    };
    /// <summary>
    /// These checkboxes hold the one copy of each setting: the tiles, the pill buttons and the
    /// Options popup all read and set them, and BuildOptionsMenu moves them into each new list it
    /// builds.
    /// </summary>
    private readonly CheckBox _sys = Check("Computer sound", true);
    /// <summary>
    /// Starts ticked only when a microphone is present.
    /// </summary>
    private readonly CheckBox _mic = Check("Microphone", AudioMixer.HasMicrophone());
    private readonly CheckBox _cursor = Check("Show the pointer", true);
    private readonly CheckBox _camera = Check("Camera", false);
    private readonly CheckBox _camBlur = Check("Blur the background", false);
    /// <summary>
    /// Filled from CameraBubble.Shapes in the constructor, with each item's Tag holding the shape
    /// id that ShapeId reads back.
    /// </summary>
    private readonly ComboBox _camShape = new()
    {
        MinWidth = 110,
        VerticalAlignment = WpfVerticalAlignment.Center,
        ToolTip = "Camera shape",
    };
    private readonly CheckBox _notesCheck = Check("Speaker notes", false);
    private readonly CheckBox _quiet = Check("Do Not Disturb", true);
    /// <summary>
    /// These five start from the saved preferences in the constructor, so they can't be set in
    /// their declarations.
    /// </summary>
    private readonly CheckBox _highlight;
    private readonly CheckBox _clicks;
    private readonly CheckBox _denoise;
    private readonly CheckBox _countdown;
    private readonly CheckBox _dim;

    /// <summary>
    /// The speaker notes window, or null while notes are off; ToggleNotes and the prompter's own
    /// Closed handler keep the two in step.
    /// </summary>
    private Teleprompter _prompter;
    private Button _notesTile;
    private Button _pillNotes;
    internal Teleprompter Prompter => _prompter;
    internal Button NotesTile => _notesTile;
    internal Button PillNotes => _pillNotes;

    /// <summary>
    /// The clip on the mic icon's fill. It starts with zero height at y 24, so nothing is filled;
    /// Tick moves its top up with the level and RefreshTiles resets it to empty.
    /// </summary>
    private readonly RectangleGeometry _micFill = new(new WpfRect(0, 24, 24, 0));
    /// <summary>
    /// Lives in the single mic icon's canvas and is shown only while the microphone is off.
    /// </summary>
    private readonly Line _micSlash = new()
    {
        X1 = 4, Y1 = 3, X2 = 20, Y2 = 21,
        StrokeThickness = 1.8,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Visibility = WpfVisibility.Collapsed,
    };
    /// <summary>
    /// The pill's level line: Tick sets its width between 0 and 22 DIP inside a 22-DIP track.
    /// </summary>
    private readonly Rectangle _pillLevel = new()
    {
        Height = 3, Width = 0, RadiusX = 1.5, RadiusY = 1.5,
        HorizontalAlignment = WpfHorizontalAlignment.Left,
    };
    private Button _camTile;
    private Button _micTile;
    private Button _pauseButton;
    private Button _pillCamera;
    private Button _pillDraw;
    /// <summary>
    /// Created only when recording starts; its click log is what CutAsync retimes and what Clicks
    /// returns.
    /// </summary>
    private CursorEffects _fx;

    // The bubble's place and shape before it went full size; null while it's a bubble.
    private (double Left, double Top, double Size, string Shape)? _bubbleBefore;
    /// <summary>
    /// The chip shown while the camera fills the region; SwapCamera creates it and closes it.
    /// </summary>
    private BackToScreen _backChip;
    /// <summary>
    /// With no effects window this hands back a new empty list on each call, so adding to it
    /// changes nothing.
    /// </summary>
    public List<ClickEvent> Clicks => _fx?.ClickLog ?? new();

    /// <summary>
    /// Reused across calls: BuildDrawRow clears it and fills it again.
    /// </summary>
    private readonly StackPanel _drawRow = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// StaysOpen false closes the Options list on a click outside it; it opens above the Options
    /// button, 8 DIP up.
    /// </summary>
    private readonly Popup _options = new()
    {
        StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        Placement = PlacementMode.Top, VerticalOffset = -8,
    };
    /// <summary>
    /// Holds the pill's Redo and Throw away questions, opening 10 DIP to the left of the card.
    /// </summary>
    private readonly Popup _flyout = new()
    {
        StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        Placement = PlacementMode.Left, HorizontalOffset = -10,
    };
    /// <summary>
    /// StaysOpen true keeps the tool row up while the user draws on the surface beneath it;
    /// ToggleDraw opens it only while drawing is on.
    /// </summary>
    private readonly Popup _drawPopup = new()
    {
        StaysOpen = true, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        Placement = PlacementMode.Left, HorizontalOffset = -10,
    };
    /// <summary>
    /// Camera-only bars show no Area/Window/Screen choices, never offer the camera checkbox and get
    /// no camera button on the pill.
    /// </summary>
    private readonly bool _cameraOnly;
    private CameraBubble _bubble;
    private ScreenDraw _draw;
    /// <summary>
    /// May be null; the microphone device then comes from the saved capture settings instead.
    /// </summary>
    private readonly CaptureSetup _setup;
    /// <summary>
    /// Runs only while the options row is showing and the mic is on; RefreshTiles starts it and
    /// Countdown and PickAsync stop it.
    /// </summary>
    private readonly MicMeter _meter = new();
    private AreaShade _shade;
    /// <summary>
    /// Starts as "area" and changes only when PickAsync gets a usable region, so a cancelled pick
    /// leaves the previous tile lit.
    /// </summary>
    private string _mode = "area";
    /// <summary>
    /// Ranges of recording time to drop, as start and end. Merge keeps them sorted by start and
    /// non-overlapping, which Kept, RedoAsync and CutAsync rely on.
    /// </summary>
    private readonly List<(TimeSpan At, TimeSpan Until)> _cuts = new();
    /// <summary>
    /// The saved choice clamped to 5–30 seconds, so a stored 60 becomes 30 and a stored 2 becomes
    /// 5.
    /// </summary>
    private int _redoSeconds = Math.Clamp(AiSettings.Load().RedoSeconds, 5, 30);
    /// <summary>
    /// Set first thing in the Closed handler; code that awaits checks it afterwards so it doesn't
    /// act on a closed window.
    /// </summary>
    private bool _closing;
    private Func<string, Task<WpfInt32Rect?>> _reselect;

    internal CameraBubble Bubble => _bubble;
    internal ScreenDraw Draw => _draw;
    internal StackPanel DrawRow => _drawRow;
    internal CursorEffects Effects => _fx;
    internal Popup OptionsPopup => _options;
    internal Popup FlyoutPopup => _flyout;
    internal string Mode => _mode;
    internal bool MeterRunning => _meter.Running;
    internal IReadOnlyList<(TimeSpan At, TimeSpan Until)> Cuts => _cuts;

    /// <summary>
    /// Lets the overlay tools switch between area, window and screen while the bar is
    /// open. The driver returns the new capture region, or null to keep the current one.
    /// The bar hides itself while this runs, so the choosers never fight it.
    /// </summary>
    public Func<string, Task<WpfInt32Rect?>> Reselect
    {
        get => _reselect;
        set
        {
            _reselect = value;
            // Updates the Area and Window tiles of a row that is already showing; ShowOptions
            // applies the same rule when it builds the row.
            if (_body.Content is Panel row)
                foreach (var b in row.Children.OfType<Button>().Where(b =>
                             b.Tag is "area" or "window"))
                    b.Visibility = value is null ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        }
    }

    /// <summary>Where the options row should be centred, in DIPs, if set.</summary>
    public WpfPoint? Anchor { get; set; }

    /// <summary>The path of the kept recording once it has been saved, or null.</summary>
    public string Result { get; private set; }

    /// <summary>The active recorder, once recording has started.</summary>
    public ScreenRecorder Recorder => _rec;

    // Theme brushes.
    private static Brush ThemeBrush(string key) => (Brush)Application.Current.FindResource(key);
    /// <summary>
    /// Each access looks the brush up again, so a later use picks up the current theme; Lit and
    /// OnTint both resolve to AccentSoft.
    /// </summary>
    private static Brush Ink => ThemeBrush("Ink");
    private static Brush Dim => ThemeBrush("Muted");
    private static Brush Accent => ThemeBrush("Accent");
    private static Brush Lit => ThemeBrush("AccentSoft");
    private static Brush OnTint => ThemeBrush("AccentSoft");
    /// <summary>
    /// Red and Yellow are fixed colours that don't follow the theme.
    /// </summary>
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
    private static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));

    /// <summary>The camera tile's checkbox.</summary>
    internal CheckBox CameraCheck => _camera;
    internal CheckBox SystemAudioCheck => _sys;
    internal CheckBox MicCheck => _mic;
    internal CheckBox CursorCheck => _cursor;
    internal CheckBox HighlightCheck => _highlight;
    internal CheckBox ClicksCheck => _clicks;
    internal CheckBox DenoiseCheck => _denoise;
    internal CheckBox CountdownCheck => _countdown;
    internal ComboBox CameraShapeCombo => _camShape;
    internal CheckBox NotesCheck => _notesCheck;
    internal CheckBox QuietCheck => _quiet;
    internal CheckBox CameraBlurCheck => _camBlur;

    /// <summary>
    /// Builds the window and wires every event. ShowOptions runs near the end, so the row exists
    /// before Loaded; a given setup overrides the sound, mic and pointer defaults.
    /// </summary>
    public RecorderBar(WpfInt32Rect region, string outputPath, RecordFormat format, bool cameraOnly = false, CaptureSetup setup = null)
    {
        _cameraOnly = cameraOnly;
        _setup = setup;
        _region = region;
        _outputPath = outputPath;
        _format = format;
        Title = "Solvivan · Record";
        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle None, so both are set together.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        // The 14-DIP margin leaves room inside the transparent window for the card's shadow
        // effect.
        Content = _card = Glass(_body, 14);
        _card.Margin = new WpfThickness(14);
        // Resource references, unlike brushes read once, follow a theme change while the bar is
        // open.
        _time.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        _pillLevel.SetResourceReference(Shape.FillProperty, "Accent");
        _micSlash.SetResourceReference(Shape.StrokeProperty, "Muted");

        // Loaded once here; the checkboxes start from these saved values, and Countdown writes
        // their values back.
        var prefs = AiSettings.Load();
        _highlight = Check("Highlight the pointer", prefs.RecordHighlightCursor);
        _clicks = Check("Show clicks", prefs.RecordShowClicks);
        _denoise = Check("Reduce background noise", prefs.RecordDenoise);
        _countdown = Check("3-second countdown", prefs.RecordCountdown);
        _dim = Check("Dim the rest of the screen", prefs.RecordDim);
        _highlight.ToolTip = "A soft halo follows the mouse in the video";
        _clicks.ToolTip = "Every click shows a ripple in the video";
        _denoise.ToolTip = "Removes steady background noise (fans, hum, hiss) from your microphone";

        // Shown once the camera turns out to be available.
        _camera.Visibility = WpfVisibility.Collapsed;
        // The checkbox, the camera tile and the pill button all go through ToggleCamera, so the
        // bubble, tiles and pill stay in step.
        _camera.Click += (_, _) => ToggleCamera(_camera.IsChecked == true);

        _camBlur.IsChecked = prefs.RecordCameraBlur;
        _camBlur.Click += (_, _) =>
        {
            // Applies to a bubble that is already showing; a new bubble reads the checkbox when
            // ToggleCamera creates it.
            if (_bubble is not null) _bubble.BlurBackground = _camBlur.IsChecked == true;
        };

        foreach (var (id, name) in CameraBubble.Shapes)
            _camShape.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // FindIndex gives -1 when the saved shape isn't in the list; Math.Max turns that into the
        // first shape.
        _camShape.SelectedIndex = Math.Max(0, Array.FindIndex(CameraBubble.Shapes, x => x.Item1 == prefs.RecordCameraShape));
        AutomationProperties.SetName(_camShape, "Camera shape");
        _camShape.SelectionChanged += (_, _) =>
        {
            var shape = ShapeId();
            // While the camera fills the region (_bubbleBefore set), the bubble's shape isn't
            // changed, but the choice is still saved below.
            if (_bubble is not null && _bubbleBefore is null) _bubble.SetShape(shape, _bubble.Size);
            // Each change is saved at once rather than waiting for recording to start.
            var s = AiSettings.Load();
            s.RecordCameraShape = shape;
            s.Save();
        };

        _notesCheck.IsChecked = prefs.RecordNotes;
        _notesCheck.ToolTip = "Notes that scroll while you record. Only you see them, they're never in the video";
        _notesCheck.Click += (_, _) => ToggleNotes(_notesCheck.IsChecked == true);

        _quiet.IsChecked = prefs.RecordQuiet;
        _quiet.ToolTip = "Turn on Windows' Do Not Disturb while recording, so no notifications pop up in the video (turned back off after)";

        // RefreshTiles also starts or stops the mic meter, so ticking the mic here turns listening
        // on or off.
        _mic.Click += (_, _) => RefreshTiles();
        // 0.38 is the dim used before recording; Countdown switches the shade to 0.22 once
        // recording starts.
        _dim.Click += (_, _) => _shade?.SetDim(_dim.IsChecked == true ? 0.38 : 0);

        if (setup is not null)
        {
            _sys.IsChecked = setup.SystemAudio;
            // A setup that asks for the microphone still gets it only if a device exists.
            _mic.IsChecked = setup.Microphone && AudioMixer.HasMicrophone();
            _cursor.IsChecked = setup.VideoCursor;
        }

        // This handler and the one further down both run on Loaded, in the order they were added.
        // This one pauses at the camera check when it awaits, so the shade and the entrance
        // animation can start before the check finishes.
        Loaded += async (_, _) =>
        {
            var cameraReady = !_cameraOnly && _format == RecordFormat.Mp4;
            // Awaited only for MP4 bars that allow the camera; otherwise the rest of this handler
            // runs without a pause.
            if (cameraReady) cameraReady = await CameraBubble.AvailableAsync();
            if (cameraReady)
            {
                _camera.Visibility = WpfVisibility.Visible;
                if (_setup?.Camera == true) ToggleCamera(true);
                RefreshTiles();
            }
            // Notes saved as on open at load only for MP4; GIF bars never show them.
            if (_notesCheck.IsChecked == true && _format == RecordFormat.Mp4) ToggleNotes(true);
            if (AutoStart)
            {
                // Lays the row out first, so Countdown reads real ActualWidth and ActualHeight
                // when it records where the row was centred.
                UpdateLayout();
                _ = Countdown();
            }
        };

        Closed += (_, _) =>
        {
            _closing = true;
            // Closed while recording: the recording stops; closed by hand (Alt+F4), never kept, it goes,
            // while on the program's exit it stays for the library to find.
            if (_rec != null && !_finishing)
            {
                // A failing Stop is ignored so the rest of the teardown still runs.
                try { _rec.Stop(); } catch { }
                if (_closedByHand) try { File.Delete(_outputPath); } catch { }
            }
            // Everything the bar opened is closed here. QuietMode.End runs on every close, whether
            // or not Do Not Disturb was started.
            _tick.Stop();
            _meter.Dispose();
            _options.IsOpen = _flyout.IsOpen = _drawPopup.IsOpen = false;
            _draw?.Close();
            _bubble?.Close();
            _fx?.Close();
            _prompter?.Close();
            _shade?.Close();
            _backChip?.Close();
            QuietMode.End();
        };

        // Drag the bar by its background.
        MouseLeftButtonDown += (_, e) =>
        {
            // Only the bare card and panels start a drag; clicks on buttons and checkboxes reach
            // their controls.
            if (e.OriginalSource is Border or StackPanel)
            {
                // DragMove throws InvalidOperationException when the left button isn't down, which
                // is ignored here.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
        };

        SourceInitialized += (_, _) =>
        {
            // Needs the native handle, which exists from SourceInitialized on.
            SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 17u);
            // Closed by hand is the window menu's Close (Alt+F4), not the program closing every window.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook((IntPtr h, int m, IntPtr w, IntPtr l, ref bool done) =>
            {
                // The low four bits of a WM_SYSCOMMAND code are masked off before comparing with
                // SC_CLOSE. The hook returns zero and leaves done false, so the close still goes
                // ahead.
                if (m == 0x0112 /* WM_SYSCOMMAND */ && ((int)w & 0xFFF0) == 0xF060 /* SC_CLOSE */) _closedByHand = true;
                return IntPtr.Zero;
            });
            // Keeps the row inside the work area with 8 DIP each side, but never narrower than
            // 320; for example, a 1920-pixel screen at 150% is 1280 DIP wide, giving 1264.
            MaxWidth = Math.Max(320, RegionWorkArea(VisualTreeHelper.GetDpi(this)).Width - 16);
        };

        // The shade covers the rest of the screen around the region; it must exist before
        // Position, SetRegion and Countdown use it.
        Loaded += (_, _) =>
        {
            _shade = new AreaShade(_region, _dim.IsChecked == true ? 0.38 : 0);
            _shade.Show();
            Position();
            Appear();
        };

        SizeChanged += (_, _) =>
        {
            // Only the options row follows its own size changes; ShowPill positions the pill
            // itself.
            if (IsLoaded && InOptions) Position();
        };

        MouseRightButtonUp += (_, e) =>
        {
            if (InOptions)
            {
                e.Handled = true;
                // Right-clicking the row puts it away rather than closing it outright.
                PutAway();
            }
        };

        PreviewKeyDown += (_, e) =>
        {
            // Keys are handled only before recording; the pill takes none.
            if (!InOptions) return;
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // A first Escape closes an open Options list, a second closes the bar.
                if (_options.IsOpen)
                {
                    _options.IsOpen = false;
                    return;
                }
                Close();
                return;
            }
            // Enter doesn't start recording while the Options list is open, so the keyboard can be
            // used there.
            if (e.Key == Key.Enter && !_options.IsOpen)
            {
                e.Handled = true;
                _ = Countdown();
            }
        };

        // The row is built before the timer starts, so the first Tick finds InOptions set.
        ShowOptions();
        _tick.Tick += (_, _) => Tick();
        _tick.Start();
    }

    /// <summary>
    /// Ink is read once here as a fixed brush; the checkbox doesn't follow later theme changes.
    /// </summary>
    private static CheckBox Check(string text, bool on)
    {
        return new CheckBox { Content = text, IsChecked = on, Foreground = Ink,
            VerticalAlignment = WpfVerticalAlignment.Center,
            Margin = new WpfThickness(10, 7, 10, 7) };
    }

    /// <summary>
    /// The card look shared by the bar, the Options list, the flyouts and the draw row; its colours
    /// follow the theme through resource references.
    /// </summary>
    private static Border Glass(UIElement child, double radius)
    {
        var glass = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new WpfThickness(1),
            Padding = new WpfThickness(6),
            Child = child,
            Effect = (System.Windows.Media.Effects.Effect)Application.Current.FindResource("CardShadow"),
        };
        glass.SetResourceReference(Border.BackgroundProperty, "Panel");
        glass.SetResourceReference(Border.BorderBrushProperty, "Line");
        return glass;
    }

    // One control covers round buttons, the panel's tiles, and the pill's halves.
    // With a single template the hover ring can't come loose from what it's drawn on.
    private static Button Plain(object content, string name, string tip, double w, double h, double radius,
        Brush bg, Action click)
    {
        // The template is a rounded Border whose Background is bound to the button's, with the
        // content centred. Setting Background on the button later, as the pill's toggles do,
        // recolours it; the template doesn't bind Padding.
        var t = new ControlTemplate(typeof(Button));
        var edge = new FrameworkElementFactory(typeof(Border));
        edge.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        edge.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var face = new FrameworkElementFactory(typeof(ContentPresenter));
        face.SetValue(FrameworkElement.HorizontalAlignmentProperty, WpfHorizontalAlignment.Center);
        face.SetValue(FrameworkElement.VerticalAlignmentProperty, WpfVerticalAlignment.Center);
        edge.AppendChild(face);
        t.VisualTree = edge;

        // Keyboard focus as an accent ring instead of Windows' dotted rectangle.
        var ring = new ControlTemplate(typeof(Control));
        // The focus band's -2 margin puts it 2 DIP outside the button, and its radius grows by 2
        // to stay concentric with the button's corners.
        var band = new FrameworkElementFactory(typeof(Border));
        band.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius + 2));
        band.SetResourceReference(Border.BorderBrushProperty, "Accent");
        band.SetValue(Border.BorderThicknessProperty, new WpfThickness(2));
        band.SetValue(FrameworkElement.MarginProperty, new WpfThickness(-2));
        ring.VisualTree = band;

        // Width may be NaN, as for the Record button and the flyout buttons, which then size to
        // their content.
        var b = new Button
        {
            Template = t,
            Content = content,
            Width = w,
            Height = h,
            Background = bg,
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = new Style { Setters = { new Setter(Control.TemplateProperty, ring) } },
            ToolTip = tip,
            Margin = new WpfThickness(2, 0, 2, 0),
        };
        // The automation name is set apart from the tooltip, which may be null.
        AutomationProperties.SetName(b, name);
        b.SetResourceReference(Control.ForegroundProperty, "Ink");
        b.Click += (_, _) => click();
        return b;
    }

    // The panel's tile: icon over label.
    private static Button Tile(FrameworkElement icon, string label, string tip, Action click)
    {
        // Tiles use the app's "Btn" style rather than Plain's template; their label and tooltip go
        // through L.T, while the automation name keeps the untranslated label.
        icon.HorizontalAlignment = WpfHorizontalAlignment.Center;
        var b = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn"),
            MinWidth = 44,
            Height = 38,
            Padding = new WpfThickness(6, 2, 6, 2),
            Margin = new WpfThickness(1, 0, 1, 0),
            Content = new StackPanel
            {
                VerticalAlignment = WpfVerticalAlignment.Center,
                Children =
                {
                    icon,
                    new TextBlock { Text = L.T(label), FontSize = 10, Margin = new WpfThickness(0, 2, 0, 0), HorizontalAlignment = WpfHorizontalAlignment.Center },
                },
            },
            ToolTip = L.T(tip),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => click();
        // Every tile starts off; RefreshTiles lights the right ones once the row is in place.
        Dress(b, false, false);
        return b;
    }

    private static void Dress(Button b, bool on, bool muted = false)
    {
        // Resource references, so a lit or unlit tile keeps following the theme.
        b.SetResourceReference(Control.BackgroundProperty, on ? "AccentSoft" : "Panel");
        // Muted tiles dim their label while the feature is off.
        b.SetResourceReference(Control.ForegroundProperty, on ? "AccentOn" : muted ? "Muted" : "Ink");
    }

    private static Border Separator(bool vertical)
    {
        // Vertical lines divide the options row and the draw row; horizontal ones divide the pill.
        var line = new Border
        {
            Width = vertical ? 1 : 20,
            Height = vertical ? 26 : 1,
            Margin = vertical ? new WpfThickness(4, 0, 4, 0) : new WpfThickness(0, 4, 0, 4),
            VerticalAlignment = WpfVerticalAlignment.Center,
            HorizontalAlignment = WpfHorizontalAlignment.Center,
        };
        line.SetResourceReference(Border.BackgroundProperty, "Line");
        return line;
    }

    // A mic that fills as it hears you: the body's clipped to a box that rises from
    // the bottom, and a line slashes through it when the mic's off.
    private FrameworkElement MicIcon(double size)
    {
        // Drawn in a 24×24 canvas: the mic's body runs from y 1 at the top arc to y 14 at the
        // bottom arc, which is the span Tick fills.
        var body = System.Windows.Media.Geometry.Parse("M9,4 A3,3 0 0 1 15,4 L15,11 A3,3 0 0 1 9,11 Z");
        // The clip and the slash are shared fields, so this icon is built once per row and Tick
        // and RefreshTiles change it in place.
        var fill = new Path { Data = body, Clip = _micFill };
        // Fill and stroke follow the nearest Control ancestor's Foreground, so the icon takes the
        // colour Dress gives the mic tile.
        fill.SetBinding(Shape.FillProperty, new WpfDataBinding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1),
        });
        var outline = new Path
        {
            Data = System.Windows.Media.Geometry.Parse(
                "M9,4 A3,3 0 0 1 15,4 L15,11 A3,3 0 0 1 9,11 Z M5.5,11 A6.5,6.5 0 0 0 18.5,11 M12,17.5 L12,21"),
            StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        };
        outline.SetBinding(Shape.StrokeProperty, new WpfDataBinding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1),
        });
        // The Viewbox scales the 24-unit canvas to the requested size.
        return new Viewbox { Width = size, Height = size, Child = new Canvas
        {
            Width = 24, Height = 24, Children = { fill, outline, _micSlash },
        }};
    }

    private void ShowOptions()
    {
        InOptions = true;

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = WpfVerticalAlignment.Center };

        // Cancel closes the bar.
        var cancel = Plain(Icons.Make("close", 12), "Cancel", "Close (Esc)", 28, 28, 6,
            Brushes.Transparent, Close);
        cancel.SetResourceReference(Control.ForegroundProperty, "Muted");
        row.Children.Add(cancel);

        // Camera-only bars record no screen area, so they get no Area/Window/Screen choices.
        if (!_cameraOnly)
        {
            row.Children.Add(Separator(true));
            // What to record.
            var kinds = new (string Id, string Icon, string Name, string Tip)[]
            {
                ("area", "area", "Area", "Record an area: drag again to change it"),
                ("window", "window", "Window", "Record a window: click the one you want"),
                ("screen", "screen", "Screen", "Record the whole screen"),
            };
            foreach (var (id, icon, name, tip) in kinds)
            {
                // Each tile's Tag holds its mode id; RefreshTiles lights the tile whose Tag
                // matches _mode.
                var b = Tile(Icons.Make(icon), name, tip, () => PickAsync(id));
                b.Tag = id;
                // Area and Window need the driver to pick a new region.
                if (id != "screen" && Reselect is null) b.Visibility = WpfVisibility.Collapsed;
                row.Children.Add(b);
            }
        }

        // Camera, mic and notes are offered only for MP4.
        if (_format == RecordFormat.Mp4)
        {
            row.Children.Add(Separator(true));
            _camTile = Tile(Icons.Make("camera"), "Camera", "Your camera in a bubble. Drag it anywhere, scroll to resize",
                () => ToggleCamera(!(_camera.IsChecked ?? false)));
            // Follows the camera checkbox's visibility, so the tile appears when Loaded finds a
            // camera.
            _camTile.SetBinding(UIElement.VisibilityProperty, new WpfDataBinding("Visibility") { Source = _camera });
            row.Children.Add(_camTile);

            _micTile = Tile(MicIcon(16), "Mic", "Your microphone: the icon fills as it hears you",
                () => { _mic.IsChecked = !(_mic.IsChecked ?? false); RefreshTiles(); });
            // With no microphone the tile stays hidden, matching the unticked checkbox.
            if (!AudioMixer.HasMicrophone()) _micTile.Visibility = WpfVisibility.Collapsed;
            row.Children.Add(_micTile);

            // Speaker notes, which only you see.
            _notesTile = Tile(Icons.Make("notes"), "Notes", "Speaker notes that scroll while you record. Only you see them, they're never in the video",
                () => ToggleNotes(!(_notesCheck.IsChecked ?? false)));
            row.Children.Add(_notesTile);
        }

        // The rest of the settings, in a popup list.
        row.Children.Add(Separator(true));
        var optTile = new Button
        {
            Style = (Style)Application.Current.FindResource("Btn"),
            Background = Brushes.Transparent,
            Padding = new WpfThickness(8, 0, 8, 0),
            Height = 28,
            Margin = new WpfThickness(2, 0, 4, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = L.T("Options"), FontSize = 13, VerticalAlignment = WpfVerticalAlignment.Center },
                    new TextBlock { Text = " ▾", FontSize = 10, VerticalAlignment = WpfVerticalAlignment.Center,
                        Margin = new WpfThickness(3, 1, 0, 0) },
                },
            },
            ToolTip = L.T("More choices for this recording"),
        };
        optTile.SetResourceReference(Control.ForegroundProperty, "Ink");
        AutomationProperties.SetName(optTile, "Options");
        // The list is rebuilt before each toggle so it shows the camera section only while the
        // camera is on.
        optTile.Click += (_, _) => { BuildOptionsMenu(); _options.IsOpen = !_options.IsOpen; };
        // Anchors the Options popup above this button (Placement Top).
        _options.PlacementTarget = optTile;
        row.Children.Add(optTile);

        // The red Record pill; its NaN width lets it grow with the GIF label.
        var record = Plain(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, VerticalAlignment = WpfVerticalAlignment.Center },
                new TextBlock { Text = L.T(_format == RecordFormat.Gif ? "Record GIF" : "Record"), FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Margin = new WpfThickness(7, 0, 0, 0), Foreground = Brushes.White, VerticalAlignment = WpfVerticalAlignment.Center },
            },
        }, "Record", "Start recording (Enter)", double.NaN, 30, 15, Red, () => Countdown());
        ((StackPanel)record.Content).Margin = new WpfThickness(16, 0, 16, 0);
        record.MinWidth = 84;       // the same minimum width for the GIF and the video label
        record.Margin = new WpfThickness(0, 0, 2, 0);
        row.Children.Add(record);

        // The row goes in before RefreshTiles, which looks inside _body for the tagged mode tiles.
        _body.Content = row;
        RefreshTiles();
        // Focus Record once the new row has been laid out.
        Dispatcher.BeginInvoke((Func<bool>)record.Focus, DispatcherPriority.Input);
    }

    // Fills the Options popup, with a camera section while the camera is on.
    private void BuildOptionsMenu()
    {
        // The muted upper-case section heading for the Options list.
        TextBlock Head(string t)
        {
            var head = new TextBlock
            {
                Text = L.T(t).ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                Margin = new WpfThickness(10, 8, 10, 2),
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            return head;
        }

        // An element can have only one parent: take these out of the previous list first.
        foreach (var w in new System.Windows.FrameworkElement[] { _sys, _cursor, _highlight,
                     _clicks, _denoise, _quiet, _notesCheck, _countdown, _dim, _camShape, _camBlur })
            if (w.Parent is Panel p) p.Children.Remove(w);

        // A new list each time; the checkboxes moved into it keep their state.
        var list = new StackPanel { Width = 272 };
        list.Children.Add(Head("Record"));
        // Computer sound and noise reduction apply only to MP4; GIF lists leave them out.
        if (_format == RecordFormat.Mp4) list.Children.Add(_sys);
        list.Children.Add(_cursor);
        list.Children.Add(_highlight);
        list.Children.Add(_clicks);
        if (_format == RecordFormat.Mp4) list.Children.Add(_denoise);
        list.Children.Add(_quiet);
        list.Children.Add(_countdown);
        list.Children.Add(_dim);

        // The camera section appears only for MP4 with the camera on.
        if (_format == RecordFormat.Mp4 && _camera.IsChecked == true)
        {
            var rule = new Border { Height = 1, Margin = new WpfThickness(8, 6, 8, 2) };
            rule.SetResourceReference(Border.BackgroundProperty, "Line");
            list.Children.Add(rule);
            list.Children.Add(Head("Camera"));
            var shapeRow = new DockPanel { Margin = new WpfThickness(10, 4, 10, 4) };
            var shapeLabel = new TextBlock { Text = L.T("Shape"), VerticalAlignment = WpfVerticalAlignment.Center };
            shapeLabel.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            shapeRow.Children.Add(shapeLabel);
            shapeRow.Children.Add(_camShape);
            list.Children.Add(shapeRow);
            // The shape box sits on the right, with the label on the left.
            DockPanel.SetDock(_camShape, Dock.Right);
            _camShape.HorizontalAlignment = WpfHorizontalAlignment.Right;
            list.Children.Add(_camBlur);
        }

        // The outer margin leaves room for the card's shadow inside the popup.
        _options.Child = new Border { Margin = new WpfThickness(14), Child = Glass(list, 10) };
    }

    private void RefreshTiles()
    {
        // Camera and notes tiles are muted, so their labels dim while they are off.
        if (_camTile is not null) Dress(_camTile, _camera.IsChecked ?? false, true);
        if (_notesTile is not null) Dress(_notesTile, _notesCheck.IsChecked ?? false, true);
        if (_micTile is not null)
        {
            var on = _mic.IsChecked ?? false;
            Dress(_micTile, on, true);
            _micSlash.Visibility = on ? WpfVisibility.Collapsed : WpfVisibility.Visible;
            // Resets the fill to empty; while the row shows, Tick refills it from the meter.
            _micFill.Rect = new WpfRect(0, 24, 24, 0);
            // Listen to the mic only while the options row shows it.
            if (on && InOptions) _meter.Start((_setup ?? AiSettings.Load().Capture).MicDevice);
            else _meter.Stop();
        }
        // Highlight the tile for the current mode.
        if (_body.Content is Panel row)
            foreach (var b in row.Children.OfType<Button>().Where(b => b.Tag is string))
                Dress(b, (string)b.Tag == _mode, false);
    }

    /// <summary>
    /// Switches between area, window and whole screen. Screen is worked out here; area and window
    /// go through Reselect while the bar and its windows are hidden.
    /// </summary>
    private async Task PickAsync(string mode)
    {
        WpfInt32Rect? picked;
        if (mode == "screen")
        {
            // The whole screen the region is on, trimmed to even dimensions.
            var b = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
                _region.X + _region.Width / 2, _region.Y + _region.Height / 2)).Bounds;
            // The screen under the region's centre; `& ~1` clears the lowest bit, so a width of
            // 1367 becomes 1366 and even sizes stay as they are.
            picked = new WpfInt32Rect(b.X, b.Y, b.Width & ~1, b.Height & ~1);
        }
        else
        {
            // Without a driver there is no chooser, so the click does nothing.
            if (Reselect is null) return;
            // Put the bar away while the driver's chooser runs, and bring it back either way.
            Hide();
            _shade?.Hide();
            _bubble?.Hide();
            _meter.Stop();
            // The finally brings the bar back even if Reselect throws; the exception still leaves
            // this method.
            try { picked = await Reselect(mode); }
            finally
            {
                // Unless the bar was closed meanwhile.
                if (!_closing) { Show(); _shade?.Show(); _bubble?.Show(); Activate(); }
            }
        }
        // Closed while choosing: nothing left to update.
        if (_closing) return;
        // Only a region over 8 pixels in both directions is taken; null or a tiny result, such as
        // 8×100, keeps the current region and mode.
        if (picked is { Width: > 8, Height: > 8 } r)
        {
            _mode = mode;
            SetRegion(new WpfInt32Rect(r.X, r.Y, r.Width & ~1, r.Height & ~1));
        }
        // Also restarts the mic meter that was stopped before the chooser ran.
        RefreshTiles();
    }

    internal void SetRegion(WpfInt32Rect r)
    {
        // Moves the stored region and the shade, then puts the bubble back in the region's corner
        // and the bar beside it.
        _region = r;
        _shade?.SetArea(r);
        // Move the camera bubble to the new region's corner, unless it's showing full size.
        if (_bubble is not null && _bubbleBefore is null)
        {
            // The bubble goes 16 DIP in from the new region's bottom-right corner, as when it is
            // first shown.
            var now = RegionDip();
            _bubble.Left = now.Right - _bubble.Width - 16;
            _bubble.Top = now.Bottom - _bubble.Height - 16;
        }
        Position();
    }

    // Slides up and fades in.
    private void Appear()
    {
        // A 10-DIP rise over 220 ms with an ease-out, and a fade in over 180 ms.
        var rise = new TranslateTransform(0, 10);
        _card.RenderTransform = rise;
        rise.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        _card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
    }

    /// <summary>The work area of the screen the region is on, in DIPs.</summary>
    private WpfRect RegionWorkArea(DpiScale dpi)
    {
        // The screen under the region's centre; WorkingArea leaves out the taskbar. Both
        // conversions use this window's DPI.
        var r = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(
            _region.X + _region.Width / 2, _region.Y + _region.Height / 2)).WorkingArea;
        return new WpfRect(r.X / dpi.DpiScaleX, r.Y / dpi.DpiScaleY, r.Width / dpi.DpiScaleX, r.Height / dpi.DpiScaleY);
    }

    private void Position()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var work = RegionWorkArea(dpi);      // the screen the region's on
        var region = RegionDip();            // DIPs
        var w = ActualWidth;
        var h = ActualHeight;

        // A set Anchor overrides the region-based place while the options row shows. Each Math.Max
        // keeps the clamp's upper bound at least its lower one, since Math.Clamp throws when min
        // exceeds max, as it would for a bar wider than the work area.
        if (InOptions && Anchor.HasValue)
        {
            var a = Anchor.Value;
            Left = Math.Clamp(a.X - w / 2, work.Left, Math.Max(work.Left, work.Right - w));
            Top = Math.Clamp(a.Y - h / 2, work.Top, Math.Max(work.Top, work.Bottom - h));
            return;
        }

        if (InOptions)
        {
            // For example, with the region's bottom at 700, h 60 and the work area's bottom at
            // 740, top becomes 694, which overflows. The bar then moves above the region; if that
            // goes above the work area's top too, it sits 24 DIP up inside the region's bottom.
            var left = region.X + region.Width / 2 - w / 2;
            // Along the area's bottom edge, or its top edge when that would run off the screen.
            var top = region.Bottom - 6;
            // Either way the bar overlaps the region's edge by 6 DIP.
            if (top + h > work.Bottom) top = region.Y - h + 6;
            if (top < work.Top) top = Math.Min(work.Bottom, region.Bottom) - h - 24;
            Left = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - w));
            Top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - h));
        }
        else
        {
            // The pill stands at the right edge of the screen, halfway down.
            Left = work.Right - w - 4;
            Top = work.Top + (work.Height - h) / 2;
        }
    }

    /// <summary>
    /// Puts the options row away: hides the shade and flies the bar to the tray,
    /// then closes it.
    /// </summary>
    internal void PutAway()
    {
        // Works only from a visible options row. Clearing InOptions first stops the SizeChanged,
        // key and right-click handlers from acting while the bar flies away.
        if (!InOptions || !IsVisible) return;
        InOptions = false;
        _options.IsOpen = false;
        _shade?.Hide();
        // ToTray.Fly is given Close, which runs once the 260 ms flight is done.
        ToTray.Fly(this, Close, 260);
    }

    // The optional countdown, then the recording starts.
    private async Task Countdown()
    {
        // Clearing InOptions below makes a second Enter or Record click return here, so recording
        // starts once.
        if (!InOptions) return;
        // Remember where the options row was, so the pill can glide from there.
        _barCentre = new WpfPoint(Left + ActualWidth / 2, Top + ActualHeight / 2);
        InOptions = false;
        _options.IsOpen = false;
        // The meter is stopped before the recorder opens the microphone.
        _meter.Stop();
        // Fades the card out over 160 ms and waits a little longer, so the row is gone before the
        // countdown or the first frame.
        _card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)));
        await Task.Delay(170);
        if (_closing) return;   // closed meanwhile: nothing to record

        // The overlay returns false when the bar closes during the count.
        if (_countdown.IsChecked == true && !await CountdownOverlay.RunAsync(RegionDip(), () => _closing, 3))
            return;     // the window is gone, nothing to record

        try
        {
            // GIF records at 10 frames per second, MP4 at 30.
            _rec = new ScreenRecorder(_region, _outputPath,
                new RecordOptions(_format, _sys.IsChecked == true, _mic.IsChecked == true,
                    _cursor.IsChecked == true,
                    _format == RecordFormat.Gif ? 10 : 30)
                {
                    Denoise = _denoise.IsChecked == true,
                    MicDevice = (_setup ?? AiSettings.Load().Capture).MicDevice,
                });
            _rec.Start();
            // Preferences are saved only once recording has actually started, so a failed start
            // keeps the old ones.
            var keep = AiSettings.Load();
            keep.RecordHighlightCursor = _highlight.IsChecked == true;
            keep.RecordShowClicks = _clicks.IsChecked == true;
            keep.RecordDenoise = _denoise.IsChecked == true;
            keep.RecordCameraBlur = _camBlur.IsChecked == true;
            keep.RecordQuiet = _quiet.IsChecked == true;
            keep.RecordNotes = _notesCheck.IsChecked == true;
            keep.RecordCountdown = _countdown.IsChecked == true;
            keep.RecordDim = _dim.IsChecked == true;
            keep.Save();
            // QuietOn takes Begin's result.
            if (_quiet.IsChecked == true) QuietOn = QuietMode.Begin();
            _prompter?.Roll(true);             // the text starts with the recording, not with the dialog
            // Copied to a local so the effect's time and pause callbacks keep reading this
            // recorder.
            var rec = _rec;
            _fx = new CursorEffects(_region, RegionDip(), () => rec.Elapsed)
            {
                Highlight = _highlight.IsChecked == true,
                Clicks = _clicks.IsChecked == true,
                Paused = () => rec.Paused,
            };
            _fx.Show();
            Ui.Sounds.Start();
        }
        catch (Exception ex)
        {
            // Clearing the opacity animation is needed before Opacity = 1 can take effect, since a
            // held animation overrides the set value.
            _card.BeginAnimation(OpacityProperty, null);
            _card.Opacity = 1;
            Ui.Prompt.Error(this, "Couldn't start recording: " + ex.Message);
            try { _rec?.Stop(); } catch { }
            // Removes what the recorder had started writing, then closes the bar.
            try { File.Delete(_outputPath); } catch { }   // what the writer had begun
            Close();
            return;
        }
        // While recording, the shade's dim is lighter: 0.22 instead of 0.38.
        _shade?.Recording(true, _dim.IsChecked == true ? 0.22 : 0);
        ShowPill();
        // Set up to draw from the start: same path as the pill's Draw button.
        if (_setup?.ScreenDraw == true) _pillDraw.Background = ToggleDraw() ? OnTint : Brushes.Transparent;
    }

    /// <summary>
    /// A 28-DIP circle, the pill's button size.
    /// </summary>
    private Button Round(object content, string name, string tip, Brush bg, Action click)
        => Plain(content, name, tip, 28, 28, 14, bg, click);

    /// <summary>
    /// Each call makes new glyph elements, since an element can sit in only one parent and the
    /// pause button swaps them.
    /// </summary>
    private static FrameworkElement PauseGlyph() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            new Rectangle { Width = 3, Height = 11, RadiusX = 1, RadiusY = 1, Fill = Ink, Margin = new WpfThickness(0, 0, 3, 0) },
            new Rectangle { Width = 3, Height = 11, RadiusX = 1, RadiusY = 1, Fill = Ink },
        },
    };

    private static FrameworkElement PlayGlyph() => new Path
    {
        Data = System.Windows.Media.Geometry.Parse("M0,0 L9.5,5.5 L0,11 Z"),
        Fill = Ink,
        Margin = new WpfThickness(2, 0, 0, 0),
    };

    // The recording state: a narrow vertical pill.
    private void ShowPill()
    {
        // The pill drops the card's padding and uses a rounder 20-DIP corner.
        _card.Padding = new WpfThickness(0);
        _card.CornerRadius = new CornerRadius(20);

        // Stop and save: a white square in a red circle.
        var bar = new StackPanel { Width = 40, Margin = new WpfThickness(0, 6, 0, 6) };
        var stop = Plain(new Border
        {
            Width = 10, Height = 10,
            CornerRadius = new CornerRadius(2.5), Background = Brushes.White,
        }, "Stop", "Stop and save", 30, 30, 15, Red, () => Finish(true));
        bar.Children.Add(stop);
        // The same _time block every tick writes to.
        bar.Children.Add(_time);
        // The level line shows only when the microphone is recorded into an MP4.
        if (_mic.IsChecked == true && _format == RecordFormat.Mp4)
        {
            // the microphone's level as a line
            var level = new Border
            {
                Width = 22, Height = 3, CornerRadius = new CornerRadius(1.5),
                Margin = new WpfThickness(0, 2, 0, 2),
                Child = _pillLevel,
            };
            level.SetResourceReference(Border.BackgroundProperty, "Line");
            bar.Children.Add(level);
        }
        bar.Children.Add(Separator(false));
        _pauseButton = Round(PauseGlyph(), "Pause", "Pause", Brushes.Transparent, TogglePause);
        bar.Children.Add(_pauseButton);
        // Redo is MP4-only, since FinishAsync cuts only MP4 files.
        if (_format == RecordFormat.Mp4)
            bar.Children.Add(Round(Icons.Make("history"), "Redo the last part",
                "Redo the last part. Cut the last few seconds and record them again",
                Brushes.Transparent, AskRedo));
        bar.Children.Add(Round(Icons.Make("trash"), "Throw away", "Throw this recording away",
            Brushes.Transparent, AskThrowAway));
        bar.Children.Add(Separator(false));
        // Declared first so the click handler can recolour this same button.
        Button drawButton = null;
        drawButton = Round(Icons.Make("draw"), "Draw", "Draw arrows, boxes and steps on screen. They appear in the recording", Brushes.Transparent,
            () => { drawButton.Background = ToggleDraw() ? OnTint : Brushes.Transparent; });
        bar.Children.Add(drawButton);
        _pillDraw = drawButton;
        if (_format == RecordFormat.Mp4)
        {
            // Notes toggle on/off mid-take without reopening the dialog.
            _pillNotes = Round(Icons.Make("notes"), "Notes", "Your speaker notes on or off. Only you see them",
                Brushes.Transparent, () => ToggleNotes(!(_notesCheck.IsChecked ?? false)));
            bar.Children.Add(_pillNotes);
            // Colours the pill's Notes button to match notes already turned on from the options
            // row.
            RefreshNotes();
        }
        if (_format == RecordFormat.Mp4 && !_cameraOnly && _camera.Visibility == WpfVisibility.Visible)
        {
            // When the camera is full size, SwapCamera runs first to put it back as a bubble and
            // close the chip, so _bubbleBefore is cleared before the bubble is closed.
            _pillCamera = Round(Icons.Make("camera"), "Camera", "Your camera bubble on or off. Double-click the bubble for full size",
                Brushes.Transparent, () => { if (_bubbleBefore is not null) SwapCamera(); ToggleCamera(!(_camera.IsChecked ?? false)); });
            bar.Children.Add(_pillCamera);
            RefreshPillCamera();
        }
        // All the pill's buttons get the same spacing, overriding Plain's margin.
        foreach (var b in bar.Children.OfType<Button>()) b.Margin = new WpfThickness(5, 2, 5, 2);

        _body.Content = bar;
        // Both popups open to the left of the card, beside the pill at the right edge.
        _flyout.PlacementTarget = _card;
        _drawPopup.PlacementTarget = _card;
        // Lays the pill out so Position uses its new size rather than the row's.
        UpdateLayout();
        Position();
        // Clears the Appear transform left over from the options row.
        _card.RenderTransform = null;
        _card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        // Glide from where the options row was.
        if (_barCentre is { } from) GlideFrom(from);
    }

    // Where the options row was centred when recording began.
    private WpfPoint? _barCentre;
    /// <summary>
    /// Moves the pill from where the options row was centred to its place at the screen's edge over
    /// 460 ms with a cubic ease-out; at half time the eased fraction is 1 − 0.5³ = 0.875.
    /// </summary>
    private void GlideFrom(WpfPoint centre)
    {
        var endLeft = Left;
        var endTop = Top;
        var startLeft = centre.X - ActualWidth / 2;
        var startTop = centre.Y - ActualHeight / 2;
        Left = startLeft;
        Top = startTop;
        // Progress comes from elapsed wall-clock time, so a late tick doesn't slow the glide.
        var began = DateTime.UtcNow;
        var tick = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(12) };
        tick.Tick += (_, _) =>
        {
            var p = Math.Clamp((DateTime.UtcNow - began).TotalMilliseconds / 460, 0, 1);
            var e = 1 - Math.Pow(1 - p, 3);   // ease-out: fast off the mark, gentle into place
            Left = startLeft + (endLeft - startLeft) * e;
            Top = startTop + (endTop - startTop) * e;
            // Snaps to the exact end place unless the bar closed mid-glide.
            if (p >= 1 || _closing) { tick.Stop(); if (!_closing) { Left = endLeft; Top = endTop; } }
        };
        tick.Start();
    }

    private void TogglePause()
    {
        // Ignored once finishing has begun.
        if (_rec is null || _finishing) return;
        _rec.TogglePause();
        Ui.Sounds.Pause();
        ShowPaused(_rec.Paused);
    }

    private void ShowPaused(bool paused)
    {
        if (_pauseButton is not null)
        {
            _pauseButton.Content = paused ? PlayGlyph() : PauseGlyph();
            // A translucent yellow fill marks the paused button; the clock turns yellow too.
            _pauseButton.Background = paused ? new SolidColorBrush(Color.FromArgb(0x46, 0xFF, 0xCC, 0x00)) : Brushes.Transparent;
            _pauseButton.ToolTip = paused ? "Resume" : "Pause";
            AutomationProperties.SetName(_pauseButton, paused ? "Resume" : "Pause");
        }
        // The notes and the screen shade pause and resume with the recording.
        _prompter?.Roll(!paused);
        _shade?.Paused(paused);
    }

    // The glass card the pill's questions open in.
    private void ShowFlyout(UIElement content)
    {
        // Each question replaces the flyout's content and opens it.
        _flyout.Child = new Border { Margin = new WpfThickness(14), Child = Glass(new Border { Padding = new WpfThickness(10), Child = content }, 10) };
        _flyout.IsOpen = true;
    }

    // A text button for the flyouts.
    private Button Pill(string text, string name, bool strong, Brush bg, Action click)
    {
        var label = new TextBlock
        {
            Text = L.T(text), FontSize = 13, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = bg == Red | strong ? Brushes.White : Ink,
        };
        // With no background given, strong buttons use the accent and others the line colour.
        var b = Plain(label, name, null, double.NaN, 32, 16, bg ?? (strong ? Accent : ThemeBrush("Line")), click);
        b.Padding = new WpfThickness(14, 0, 14, 0);
        b.MinWidth = 64;
        // Plain's template doesn't bind Padding, so the label's own margin spaces the text.
        label.Margin = new WpfThickness(14, 0, 14, 0);
        return b;
    }

    // "Redo the last part": pause, pick how far back, then redo or keep going.
    private void AskRedo()
    {
        // Pauses while the question is open and remembers whether it was running, so Keep going
        // can resume.
        if (_rec is null || _finishing) return;
        bool wasRunning = !_rec.Paused;
        if (wasRunning) { _rec.TogglePause(); ShowPaused(true); }

        var note = new TextBlock { Foreground = Dim, FontSize = 12, TextWrapping = TextWrapping.Wrap, Width = 250 };
        var choices = new UniformGrid { Columns = 3, Margin = new WpfThickness(0, 10, 0, 12) };
        // For example, with 1:20 kept and 10 seconds chosen, recording carries on from 1:10; with
        // 3 seconds kept and 5 chosen, Math.Min keeps it at 0:00.
        void Refresh()
        {
            note.Text = string.Format(L.T("The last {0} seconds are cut. Recording carries on from {1} after a short countdown."),
                _redoSeconds, Clock(Kept(_rec.Elapsed) - TimeSpan.FromSeconds(Math.Min(_redoSeconds, Kept(_rec.Elapsed).TotalSeconds))));
        }

        foreach (var n in new[] { 5, 10, 30 })
        {
            // Declared first so the handler can light this button and unlight the others.
            Button b = null;
            b = Plain(new TextBlock { Text = $"{n} s", FontSize = 13 }, $"{n} seconds", null, 76, 30, 8,
                Brushes.Transparent, () =>
                {
                    _redoSeconds = n;
                    foreach (var x in choices.Children.OfType<Button>()) Dress(x, false, false);
                    Dress(b, true, false);
                    Refresh();
                });
            Dress(b, n == _redoSeconds, false);
            choices.Children.Add(b);
        }
        Refresh();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = WpfHorizontalAlignment.Right };
        // Resumes only if it was running before and is still paused.
        void KeepGoing() { _flyout.IsOpen = false; if (wasRunning && _rec.Paused) { _rec.TogglePause(); ShowPaused(false); } }
        buttons.Children.Add(Pill("Keep going", "Keep going", false, null, KeepGoing));
        // The Task is discarded; RedoAsync resumes the recording itself.
        buttons.Children.Add(Pill("Redo", "Redo", true, null, () => { _flyout.IsOpen = false; RedoAsync(_redoSeconds); }));

        ShowFlyout(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = L.T("Redo the last part"), Foreground = Ink, FontSize = 13.5, FontWeight = FontWeights.SemiBold },
                choices, note,
                new Border { Height = 12 },
                buttons,
            },
        });
    }

    /// <summary>
    /// Marks the last seconds of kept time as cut, then carries on recording after the
    /// optional countdown. The cuts are taken out of the video when it's saved.
    /// </summary>
    internal async Task RedoAsync(int seconds)
    {
        // Ignored once finishing has begun or before recording starts.
        if (_rec is null || _finishing) return;
        var s = AiSettings.Load(); s.RedoSeconds = seconds; s.Save();

        // Walks back over earlier cuts so the seconds count kept time, not recording time. For
        // example, with a cut 10–20 s, now at 25 s and 10 s chosen, 5 s are kept after the cut, so
        // 5 more are taken before it: the new cut is 5–25 s and kept time drops from 15 s to 5 s.
        var nowRec = _rec.Elapsed;
        // Anchor back over KEPT time, and skip segments already being redone
        var back = TimeSpan.FromSeconds(seconds);
        var recTime = nowRec;
        foreach (var c in _cuts.OrderByDescending(c => c.At))
        {
            if (c.Until > recTime) continue;                     // we're already inside this one
            var skip = recTime - c.Until;                        // kept time between this cut and where we are
            if (skip >= back) break;
            back -= skip; recTime = c.At;
        }
        // Never before the start.
        var from = recTime - back;
        // Never before the recording's start.
        if (from < TimeSpan.Zero) from = TimeSpan.Zero;

        _cuts.Add((from, nowRec));
        // The new range may overlap or swallow earlier ones; Merge folds them together.
        Merge(_cuts);

        if (!_rec.Paused) { _rec.TogglePause(); ShowPaused(true); }  // countdown over still frames
        if (_countdown.IsChecked == true)
        {
            // Dim the bar during the count.
            Opacity = 0.35;
            var ok = await CountdownOverlay.RunAsync(RegionDip(), () => _closing, 3);
            Opacity = 1;
            // Closed during the count: left paused, and nothing more to do.
            if (!ok) return;
        }

        if (_rec.Paused) { _rec.TogglePause(); ShowPaused(false); }  // and it carries on
        Ui.Sounds.Start();
    }

    private static void Merge(List<(TimeSpan At, TimeSpan Until)> cuts)
    {
        // For example, (0,5), (3,8) and (10,12) become (0,8) and (10,12); ranges that just touch,
        // where one's start equals another's end, are joined too.
        cuts.Sort((a, b) => a.At.CompareTo(b.At));
        // Going from the start folds each cut into the merged one before it, so a long cut swallows
        // every later cut it reaches; after RemoveAt the same index is looked at again.
        for (var i = 1; i < cuts.Count; i++)
        {
            if (cuts[i].At <= cuts[i - 1].Until)
            {
                cuts[i - 1] = (cuts[i - 1].At, cuts[i].Until > cuts[i - 1].Until ? cuts[i].Until : cuts[i - 1].Until);
                cuts.RemoveAt(i--);
            }
        }
    }

    /// <summary>Recording time with every cut collapsed, i.e. the length of what's kept.</summary>
    private TimeSpan Kept(TimeSpan at)
    {
        var kept = at;
        // Subtracts the part of each cut that comes before the given time. For example, with a cut
        // 5–25 s, 30 s gives 10 s kept and 15 s gives 5 s.
        foreach (var (f, u) in _cuts)
            if (at > f) kept -= (at < u ? at : u) - f;
        return kept < TimeSpan.Zero ? TimeSpan.Zero : kept;
    }

    /// <summary>
    /// Minutes aren't wrapped into hours: 75 seconds shows 1:15 and 65 minutes shows 65:00.
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    private void AskThrowAway()
    {
        // Pauses while asking, like Redo; Keep resumes only if it was running.
        if (_rec is null || _finishing) return;
        bool wasRunning = !_rec.Paused;
        if (wasRunning) { _rec.TogglePause(); ShowPaused(true); }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = WpfHorizontalAlignment.Right, Margin = new WpfThickness(0, 12, 0, 0) };
        buttons.Children.Add(Pill("Keep", "Keep", false, null, () =>
        {
            _flyout.IsOpen = false;
            if (wasRunning && _rec.Paused) { _rec.TogglePause(); ShowPaused(false); }
        }));
        buttons.Children.Add(Pill("Throw away", "Confirm throw away", true, Red, () =>
        {
            _flyout.IsOpen = false;
            // Finish(false) stops and deletes the file.
            Finish(false);
        }));

        ShowFlyout(new StackPanel
        {
            Width = 240, Children =
            {
                new TextBlock { Text = L.T("Throw this recording away?"), Foreground = Ink, FontSize = 13.5, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = L.T("Nothing is saved."), Foreground = Dim, FontSize = 12, Margin = new WpfThickness(0, 6, 0, 0) },
                buttons,
            },
        });
    }

    private WpfRect RegionDip()
    {
        // Converts with this window's DPI, as RegionWorkArea does.
        var dpi = VisualTreeHelper.GetDpi(this);
        return new WpfRect(_region.X / dpi.DpiScaleX, _region.Y / dpi.DpiScaleY,
            _region.Width / dpi.DpiScaleX, _region.Height / dpi.DpiScaleY);
    }

    /// <summary>True when Do Not Disturb was turned on for this recording.</summary>
    internal bool QuietOn { get; private set; }

    /// <summary>
    /// Falls back to "circle" when nothing is selected.
    /// </summary>
    private string ShapeId() => (_camShape.SelectedItem as ComboBoxItem)?.Tag as string ?? "circle";

    internal void ToggleNotes(bool on)
    {
        // The tile and the pill both follow the one checkbox.
        _notesCheck.IsChecked = on;
        RefreshNotes();
        // Turning off closes and forgets the prompter; turning on when one is open does nothing
        // more.
        if (!on)
        {
            _prompter?.Close();
            _prompter = null;
            return;
        }
        if (_prompter is not null) return;
        _prompter = new Teleprompter();
        // Closed from elsewhere: turn the Notes buttons off too.
        _prompter.Closed += (_, _) =>
        {
            if (_prompter is not null)
            {
                _prompter = null;
                _notesCheck.IsChecked = false;
                RefreshNotes();
            }
        };
        _prompter.Show();
        // Rolls at once only while recording and not paused; otherwise Countdown or the resume in
        // ShowPaused starts it.
        if (_rec is { Paused: false }) _prompter.Roll(true);    // starting while recording: roll now
    }

    private void RefreshNotes()
    {
        if (_notesTile is not null) Dress(_notesTile, _notesCheck.IsChecked == true, true);
        if (_pillNotes is not null)
        {
            var on = _notesCheck.IsChecked == true;
            _pillNotes.Background = on ? OnTint : Brushes.Transparent;
            _pillNotes.SetResourceReference(Control.ForegroundProperty, on ? "AccentOn" : "Ink");
        }
    }

    /// <summary>Shows the pill's camera button as on or off.</summary>
    private void RefreshPillCamera()
    {
        // Does nothing before the pill exists or on bars without its camera button.
        if (_pillCamera is null) return;
        var on = _camera.IsChecked == true;
        _pillCamera.Background = on ? OnTint : Brushes.Transparent;
        _pillCamera.SetResourceReference(Control.ForegroundProperty, on ? "AccentOn" : "Ink");
    }

    /// <summary>Shows or hides the camera bubble and keeps the tiles and the pill in step.</summary>
    internal void ToggleCamera(bool on)
    {
        // Sets the checkbox first, so the tiles, the pill and the menu read the new state.
        _camera.IsChecked = on;
        RefreshTiles();
        RefreshPillCamera();
        // The menu shows the camera section only while the camera is on, so rebuild it.
        if (_options.IsOpen) BuildOptionsMenu();
        if (!on)
        {
            _bubble?.Close();
            _bubble = null;
            return;
        }
        // A bubble that is already showing is left as it is.
        if (_bubble is not null) return;
        var region = RegionDip();
        // 28% of the region's shorter side, kept between 120 and 260 DIP; a 1280×720 region gives
        // 201.6, and a 400×300 one gives 120.
        var size = Math.Clamp(Math.Min(region.Width, region.Height) * 0.28, 120, 260);
        _bubble = new CameraBubble(size, ShapeId()) { BlurBackground = _camBlur.IsChecked == true };
        // Double-clicking the bubble goes full size only while recording.
        _bubble.FullSize = () => { if (_rec is not null) SwapCamera(); };
        // Placed 16 DIP in from the region's bottom-right corner.
        _bubble.Left = region.Right - _bubble.Width - 16;
        _bubble.Top = region.Bottom - _bubble.Height - 16;
        _bubble.Show();
    }

    /// <summary>
    /// Switches the camera between its bubble and filling the whole recorded region.
    /// Returns true when the camera is now full size.
    /// </summary>
    internal bool SwapCamera()
    {
        // Creates the bubble if the camera is off, so full size works from a closed camera.
        if (_bubble is null) ToggleCamera(true);
        var b = _bubble;
        // Already full size: restore the saved place, size and shape and drop the chip.
        if (_bubbleBefore is { } p)
        {
            b.SetShape(p.Shape, p.Size);
            b.Left = p.Left;
            b.Top = p.Top;
            _bubbleBefore = null;
            _backChip?.Close(); _backChip = null;
            return false;
        }
        // Remembers the bubble's place and shape before it grows, so the next call can restore
        // them.
        _bubbleBefore = (b.Left, b.Top, b.Size, b.Shape);
        var r = RegionDip();
        b.SetRect(r.Width, r.Height, 0);
        // Placed 10 DIP up and left of the region's corner.
        b.Left = r.X - 10;
        b.Top = r.Y - 10;
        // Bring the camera to the front.
        b.Topmost = false; b.Topmost = true;
        // A chip that switches back to the screen.
        _backChip = new BackToScreen(r, () => SwapCamera());
        _backChip.Show();
        Topmost = false; Topmost = true;     // keep the bar above the camera
        return true;
    }

    // Live pen over the screen: a transparent window over the region, and the Draw
    // row to pick the tool. The drawing is part of the recording.
    /// <returns>True when the drawing is now on</returns>
    internal bool ToggleDraw()
    {
        // The first call creates the surface over the region and the tool row; later calls only
        // flip drawing on and off.
        if (_draw is null)
        {
            _draw = new ScreenDraw(RegionDip());
            _draw.Show();
            _bubble?.Activate();
            BuildDrawRow();
        }
        // The popup is open exactly while drawing is on.
        var drawing = !_draw.Drawing;
        _draw.SetDrawing(drawing);
        _drawPopup.IsOpen = drawing;
        // Keep the bar above the drawing surface.
        Topmost = false; Topmost = true;
        return drawing;
    }

    private void BuildDrawRow()
    {
        // Cleared so a rebuild doesn't add a second set of tools.
        _drawRow.Children.Clear();
        var tools = new List<Button>();
        void Tool(string icon, string name, DrawTool t)
        {
            Button b = null;
            // The current tool starts lit; a click lights only this button, using the tools list
            // to unlight the others.
            b = Plain(Icons.Make(icon), name, name, 32, 32, 6, t == _draw.Tool ? OnTint : Brushes.Transparent, () =>
            {
                _draw.Tool = t;
                foreach (var s in tools) s.Background = Brushes.Transparent;
                b.Background = OnTint;
            });
            b.Tag = t;
            tools.Add(b);
            _drawRow.Children.Add(b);
        }
        Tool("arrow", "Arrow", DrawTool.Arrow);
        Tool("rect", "Box", DrawTool.Box);
        Tool("pen", "Pen", DrawTool.Pen);
        Tool("highlight", "Highlight", DrawTool.Highlight);
        Tool("step", "Step", DrawTool.Step);
        _drawRow.Children.Add(Separator(true));
        foreach (var hex in new[] { "#FF3B30", "#FFD60A", "#30D158", "#0A84FF", "#FFFFFF" })
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var swatch = new Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(c), StrokeThickness = 1 };
            swatch.SetResourceReference(Shape.StrokeProperty, "Line");
            Button b = null;
            // A swatch click sets the pen colour.
            b = Plain(swatch, hex, hex, 28, 36, 14, Brushes.Transparent, () => _draw.Color = c);
            b.Tag = hex;
            _drawRow.Children.Add(b);
        }
        _drawRow.Children.Add(Separator(true));
        _drawRow.Children.Add(Plain(Icons.Make("undo"), "Undo", "Undo", 32, 32, 6, Brushes.Transparent, _draw.Undo));
        _drawRow.Children.Add(Plain(Icons.Make("trash"), "Clear", "Clear the drawings", 32, 32, 6, Brushes.Transparent, _draw.Clear));
        var fade = Check("Fade after 3 s", false);
        fade.Margin = new WpfThickness(8, 0, 6, 0);
        // Passes the checkbox's state to the drawing surface on each click.
        fade.Click += (_, _) => _draw.Fade = fade.IsChecked == true;
        _drawRow.Children.Add(fade);
        _drawPopup.Child = new Border { Margin = new WpfThickness(14), Child = Glass(_drawRow, 10) };
    }

    private void Tick()
    {
        if (InOptions)
        {
            // The mic tile fills with the microphone's level.
            var lvl = Math.Clamp(_meter.Level * 3, 0f, 1f);
            var top = 14 - 13 * lvl;
            _micFill.Rect = new WpfRect(0, top, 24, 24 - top);
            return;
        }
        // Nothing to show between leaving the options row and the recorder starting.
        if (_rec is null) return;

        // Shows kept time, so cut seconds vanish from the clock right after a redo.
        _time.Text = Clock(Kept(_rec.Elapsed));
        // Yellow while paused; the resource reference restores the theme colour after.
        if (_rec.Paused) _time.Foreground = Yellow;
        else _time.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        // 2.5x so ordinary speech drives the bar, not just a shout
        _pillLevel.Width = 22 * Math.Min(1, _rec.MicLevel * 2.5);

        // Fade the pill while the pointer is away from it, unless something needs it.
        var cur = System.Windows.Forms.Cursor.Position;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The pill counts as near while the pointer is within 90 DIP to either side or 60 DIP
        // above or below it.
        var inside = new WpfRect(Left - 90, Top - 60, ActualWidth + 180, ActualHeight + 120)
            .Contains(new WpfPoint(cur.X / dpi.DpiScaleX, cur.Y / dpi.DpiScaleY));
        // The pill stays fully shown while a question or the draw row is open, while paused and
        // while the camera is full size.
        var target = inside || _flyout.IsOpen || _drawPopup.IsOpen || _rec.Paused || _bubbleBefore is not null ? 1.0 : 0.4;
        // A new animation starts only when the target changes, not on every 100 ms tick.
        if (Math.Abs(target - _opacityTarget) > 0.01)
        {
            _opacityTarget = target;
            // Back up quickly, down slowly.
            _card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(target, TimeSpan.FromMilliseconds(target > 0.5 ? 140 : 600)));
        }
    }
    private double _opacityTarget = 1;

    /// <summary>
    /// Also lets Closed skip its own Stop and delete when finishing closes the window.
    /// </summary>
    private bool _finishing;   // a second Stop while saving does nothing
    /// <summary>
    /// Set by the window hook only on the system menu's Close, such as Alt+F4.
    /// </summary>
    private bool _closedByHand;

    /// <summary>
    /// Stops the recorder and either keeps the file, cutting out redone parts for MP4, or deletes
    /// it, then closes. Later calls return at once through _finishing.
    /// </summary>
    private async Task FinishAsync(bool keep)
    {
        // With no recording yet, or the window already closing, there is nothing to save.
        if (_rec is null || _closing) { Close(); return; }
        if (_finishing) return;
        _finishing = true;
        _tick.Stop();
        _rec.Stop();
        // IO and access errors from ending Do Not Disturb are ignored so saving continues.
        try { QuietMode.End(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // A file the encoder couldn't finish is thrown away, and said so.
        if (keep && _rec.Error is { } error) { keep = false; Ui.Prompt.Error(this, "Capture failed: " + error); }
        // A recording with no frames written is deleted as though thrown away.
        if (keep && _rec is { FramesWritten: > 0 })
        {
            if (_cuts.Count > 0 && _format == RecordFormat.Mp4)
            {
                // The clock shows Saving while the cut runs.
                _time.Text = L.T("Saving…");
                try
                {
                    await CutAsync();
                    LastCutError = null;
                }
                catch (Exception ex)
                {
                    // Keep the whole recording rather than lose it.
                    LastCutError = ex.ToString();
                    Toast.Show(L.T("The redone parts couldn't be cut out; the whole recording was kept.") + " " + ex.Message, 3000);
                }
            }
            // CutAsync sets Result to the new file; otherwise the recorder's own file is the
            // result.
            if (Result is null) Result = _outputPath;
            Ui.Sounds.Saved();
        }
        else
        {
            try { File.Delete(_outputPath); }
            catch { }
        }
        // _finishing is set, so the Closed handler neither stops nor deletes again.
        Close();
    }

    /// <summary>Re-save the recording without the redone segments, then point at the new file.</summary>
    private async Task CutAsync()
    {
        // Builds the ranges to keep from the gaps between the sorted cuts; cuts at 5–25 s and
        // 40–50 s give 0–5, 25–40 and 50 s onward. A cut starting at zero adds no empty first
        // range.
        var keep = new List<(TimeSpan From, TimeSpan To)>();
        var start = TimeSpan.Zero;
        foreach (var (f, u) in _cuts)
        {
            if (f > start) keep.Add((start, f));
            start = u;
        }
        // Twenty-four hours stands in for the end of the file.
        keep.Add((start, TimeSpan.FromHours(24)));   // to the end of the file

        var cut = await AutoZoom.KeepRangesAsync(_outputPath, keep, "redo");
        var final = AppPaths.NewCapturePath(DateTime.Now, ".mp4");
        // The cut file is moved to a new capture path and the original deleted, so Result points
        // at the moved file.
        File.Move(cut, final);
        File.Delete(_outputPath);
        Result = final;

        // Clicks are timed in recording time, which the cut rewrote: drop the ones
        // inside cuts and move the rest.
        var clicks = _fx?.ClickLog;
        if (clicks is not null)
        {
            // Clicks inside a cut are dropped, treating each cut as including its start and
            // excluding its end; the rest are moved to kept time, so with a cut 5–25 s a click at
            // 30 s moves to 10 s and one at 10 s is dropped.
            var moved = clicks.Where(c => !_cuts.Any(x => c.At >= x.At && c.At < x.Until))
                .Select(c => c with { At = Kept(c.At) }).ToList();
            clicks.Clear();
            clicks.AddRange(moved);
        }
    }

    /// <summary>
    /// Starts FinishAsync without awaiting it, for the button and flyout handlers.
    /// </summary>
    private void Finish(bool keep) => _ = FinishAsync(keep);
}
