/*
 * Plays one video file and makes new files from it: a kept or removed part, an animated GIF, a
 * single frame, and the outputs of transcription, auto-zoom, pause cutting, private-detail
 * covering and chapters. The constructor builds the whole layout and wires the input. The player's
 * MediaOpened sets _duration, and every time-to-pixel conversion, trim check and time label
 * depends on it. Trim state lives in _in and _out: DragEdge, MarkStart, MarkEnd and SetRange
 * change them and then call Marks, which redraws the strip and recomputes HasMarks. Long tasks
 * disable the window, report through _status and re-enable it in finally; AddDerived adds each new
 * file to the library and opens it in another window of this type.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Editing;
using Windows.Media.Transcoding;
using Windows.Storage;
using Clip.Library;
using Clip.Ui;
using Windows.Storage.Streams;
using Rectangle = System.Windows.Shapes.Rectangle;
using AiSettings = Clip.Ai.AiSettings;
using SolvivanLinks = Clip.Share.SolvivanLinks;
using LinkExtras = Clip.Share.LinkExtras;

namespace Clip.Video;

/// <summary>
/// Play a video, copy it, or keep or cut out a part of it, saving a new file.
/// </summary>
public sealed class VideoWindow : Window
{
    /// <summary>
    /// The video every operation reads. Sidecar files beside it (.srt, chapters, summary and
    /// others) are found from this path with Path.ChangeExtension.
    /// </summary>
    readonly string _path;
    readonly ClipLibrary _library;
    /// <summary>
    /// Receives a ClipDocument when a frame is saved, so the picture opens in the image editor and
    /// not in this window.
    /// </summary>
    readonly Action<Clip.Model.ClipDocument> _openImage;
    readonly MediaElement _player;
    readonly Slider _seek;
    readonly TextBlock _time, _total, _status;
    readonly Canvas _marks;
    /// <summary>
    /// _keep and _remove are enabled only while HasMarks holds; _clearMarks refers to the Cancel
    /// button built in the constructor.
    /// </summary>
    readonly Button _play, _keep, _remove, _clearMarks;
    readonly ListBox _transcript, _chapters;
    readonly TextBlock _summaryEmpty, _transcriptEmpty, _chaptersEmpty;
    readonly RadioButton _summaryTab, _transcriptTab, _chaptersTab;
    readonly FrameworkElement _summaryPane, _transcriptPane, _chaptersPane;
    readonly Border _sidePanel;
    readonly Border _statusPill;
    readonly Border _frameBox;
    /// <summary>
    /// Second column of the top bar. Its width follows the side panel, so the centred play buttons
    /// in the first column sit over the stage and not over the panel.
    /// </summary>
    readonly ColumnDefinition _topSideCol;
    readonly ToggleButton _sideToggle;

    /// <summary>
    /// Raised after this window changes the library. Windows opened by AddDerived forward their own
    /// event through it, so a listener on the first window also hears about files made from derived
    /// ones.
    /// </summary>
    public event EventHandler? LibraryChanged;
    internal string StatusText => _status.Text;
    internal TimeSpan Duration => _duration;
    /// <summary>
    /// Enters trim mode if needed, then sets both edges exactly as given, without the clamping
    /// DragEdge applies, and redraws.
    /// </summary>
    internal void SetRange(TimeSpan a, TimeSpan b)
        { if (!_trimming) EnterTrim(); _in = a; _out = b; Marks(); }
    internal bool Trimming => _trimming;
    internal string TrimInfo => _trimInfo.Text;
    internal Button TrimButton { get; }
    internal Button FrameButton { get; }
    internal Button CopyButton { get; }
    internal Button SaveButton { get; }
    internal Thumb HandleIn => _handleIn;
    internal Thumb HandleOut => _handleOut;
    internal Border SidePanel => _sidePanel;
    internal RadioButton SummaryTab => _summaryTab;
    internal RadioButton TranscriptTab => _transcriptTab;
    internal RadioButton ChaptersTab => _chaptersTab;
    internal TimeSpan MarkIn => _in;
    internal TimeSpan MarkOut => _out;

    /// <summary>
    /// Hides the status pill six seconds after its text last changed; each change stops and
    /// restarts it.
    /// </summary>
    readonly DispatcherTimer _statusFade;
    readonly TextBlock _title = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
        _sub = new() { FontSize = 11, Foreground = Theme.Brush("Muted"), Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis },
        _dims = new() { FontSize = 11, Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Top };

    // Drag trim: a film strip with two yellow edges you drag; the part they enclose is
    // kept, or cut out.
    readonly Grid _timelineRow = new();
    /// <summary>
    /// The film strip: thumbnails at the back, the trim overlay on top. Clicking anywhere on it
    /// that is not a handle seeks.
    /// </summary>
    readonly Grid _strip = new() { Height = 44, Cursor = Cursors.Hand };
    /// <summary>
    /// Shown in place of the timeline row while trimming. The negative side margins widen it by
    /// Edge on each side, the room the handles take outside the film.
    /// </summary>
    readonly StackPanel _trimRow = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(-14, 0, -14, 0) };
    readonly UniformGrid _film = new() { Rows = 1 };
    /// <summary>
    /// Holds the dimming, the yellow frame, the playhead and both handles; Marks and PlacePlayhead
    /// position them in strip pixels.
    /// </summary>
    readonly Canvas _trimLayer = new() { ClipToBounds = false };
    readonly Border _trimFrame = new() { BorderThickness = new Thickness(0, 3, 0, 3), BorderBrush = TrimYellow, IsHitTestVisible = false };
    readonly Rectangle _dimLeft = new() { Fill = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), IsHitTestVisible = false },
        _dimRight = new() { Fill = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), IsHitTestVisible = false },
        _playhead = new() { Width = 3, Height = 54, RadiusX = 1.5, RadiusY = 1.5, Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), StrokeThickness = 0.5, IsHitTestVisible = false };
    /// <summary>
    /// The two draggable edges; their drag deltas go to DragEdge and move _in or _out.
    /// </summary>
    readonly Thumb _handleIn, _handleOut;
    readonly TextBlock _trimInfo = new() { FontSize = 11, Foreground = Theme.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// _filmMade is set as soon as a strip build starts, so entering trim again does not start a
    /// second set of thumbnails; MakeFilmAsync clears it only when the duration is still unknown.
    /// </summary>
    bool _trimming, _filmMade;
    /// <summary>
    /// Width of each handle in pixels. The film is inset by this much on both sides, so time zero
    /// sits at x = Edge and the end at Edge + StripWidth.
    /// </summary>
    const double Edge = 14;

    /// <summary>
    /// Polls the player ten times a second to move the slider, the time label and, while trimming,
    /// the playhead.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// _in and _out bound the chosen part. _out equals _duration until an edge moves, and _duration
    /// stays zero until the media opens.
    /// </summary>
    TimeSpan _in, _out, _duration;
    /// <summary>
    /// _dragging is true while the slider thumb is held. _playing is flipped by TogglePlay and
    /// reset at media end and when a frame is saved.
    /// </summary>
    bool _dragging, _playing;
    readonly StackPanel _summaryCard;

    public VideoWindow(string path, ClipLibrary library, Action<Clip.Model.ClipDocument> openImage)
    {
        Theme.Dress(this);
        _path = path;
        _library = library;
        _openImage = openImage;
        Title = System.IO.Path.GetFileName(path) + " · Solvivan";
        Width = 1100; Height = 760; MinWidth = 700; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Playback starts only through explicit Play calls; ScrubbingEnabled lets a seek update
        // the picture while paused.
        _player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, ScrubbingEnabled = true };
        _seek = new Slider { Minimum = 0, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Position in the video" };
        _time = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, MinWidth = 34, Foreground = Theme.Brush("Muted") };
        _total = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = Theme.Brush("Muted"), Margin = new Thickness(10, 0, 0, 0) };
        _status = L.Follow(new TextBlock { Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
        _marks = new Canvas { Height = 6, IsHitTestVisible = false };
        _transcript = new ListBox { BorderThickness = new Thickness(0), FontSize = 13, Margin = new Thickness(6, 8, 6, 8) };
        _chapters = new ListBox { BorderThickness = new Thickness(0), FontSize = 13, Margin = new Thickness(6, 8, 6, 8) };
        // Starts at 280, the side panel's width; ShowSidePanel sets it to that width or zero.
        _topSideCol = new ColumnDefinition { Width = new GridLength(280) };
        // The confirmation fades on its own.
        _statusFade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };

        // Play, Trim and Enhance share the rounded player group in the centre of the top bar.
        _play = Seg("▶ Play", "Play / pause  (Space)", (_, _) => TogglePlay());
        _play.MinWidth = 84;
        // Clicking Trim toggles the mode: entering shows the strip, leaving resets both edges to
        // the whole video.
        TrimButton = Seg("Trim", "Choose the part to keep or cut. Drag the yellow edges  (I / O set them at the play position)", (_, _) => { if (_trimming) LeaveTrim(); else EnterTrim(); });
        EnhanceButton = Seg("✦ Enhance ▾", "Transcribe, title and summary, guide, other languages, hide private details, auto-zoom, cut pauses, chapters",
            (_, _) => ShowEnhance());
        var player = new Border { Background = Theme.Brush("Canvas"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _play, TrimButton, EnhanceButton } } };
        FrameButton = new Button { Style = (Style)Application.Current.FindResource("IconBtn"), Width = 28, Height = 28,
            ToolTip = "Save this frame as a picture (opens it in the editor)" };
        global::Clip.Ui.Icon.SetName(FrameButton, "image");
        AutomationProperties.SetName(FrameButton, "Save frame");
        FrameButton.Click += async (_, _) => await SaveFrame();
        var sep = new Border { Width = 1, Height = 18, Background = Theme.Brush("Line"), Margin = new Thickness(8, 0, 8, 0) };
        CopyButton = Tb("Copy", "Copy the video file. Paste it into chat, mail or Explorer", (_, _) => CopyFile());
        CopyButton.Height = 28; CopyButton.Padding = new Thickness(10, 0, 10, 0); CopyButton.Margin = new Thickness(0, 0, 6, 0);
        ShareButton = Tb("Share ▾", "Share link, link with a message, embed code, show in folder", (_, _) => ShowShare());
        ShareButton.Height = 28; ShareButton.Padding = new Thickness(10, 0, 10, 0); ShareButton.Margin = new Thickness(0);
        SaveButton = Tb("Save", "Save as a file. MP4, or an animated GIF  (Ctrl+S)", async (_, _) => await SaveAsAsync());
        SaveButton.Style = (Style)Application.Current.FindResource("Primary");
        SaveButton.Height = 30; SaveButton.Padding = new Thickness(16, 0, 16, 0); SaveButton.Margin = new Thickness(6, 0, 0, 0);
        _sideToggle = new ToggleButton { Style = (Style)Application.Current.FindResource("Btn"),
            Width = 28, Height = 28, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Show or hide the side panel" };
        global::Clip.Ui.Icon.SetName(_sideToggle, "sidebar");
        AutomationProperties.SetName(_sideToggle, "Side panel");
        // The side panel choice is written to the AI settings on every click, so the next window
        // opens the same way.
        _sideToggle.Click += (_, _) => { var s = AiSettings.Load(); s.VideoSidePanel = _sideToggle.IsChecked == true;
            s.Save(); ShowSidePanel(s.VideoSidePanel); };
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(_topSideCol);
        top.Children.Add(player);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { FrameButton, sep, CopyButton, ShareButton, SaveButton, _sideToggle },
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumnSpan(row, 2);
        top.Children.Add(row);
        var barBorder = new Border { Height = 52, Background = Theme.Brush("Panel"),
            BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Child = top };
        DockPanel.SetDock(barBorder, Dock.Top);
        // Caught in the preview phase so the shortcuts work whatever has focus, except inside a
        // TextBox where the keys are typed text. Keys not listed keep their normal routing because
        // handled is reset to false.
        PreviewKeyDown += (_, e) =>
        {
            if (e.OriginalSource is TextBox) return;
            var handled = true;
            switch (e.Key)
            {
                case Key.Space: TogglePlay(); break;       // handled here so it never toggles the focused tab button
                case Key.I: MarkStart(); break;
                case Key.O: MarkEnd(); break;
                // Escape only counts as handled while trimming, so otherwise it passes on to other
                // handlers.
                case Key.Escape: if (_trimming) LeaveTrim(); else handled = false; break;
                case Key.C when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift): CopyFile(); break;
                case Key.S when Keyboard.Modifiers == ModifierKeys.Control: _ = SaveAsAsync(); break;
                // Left and Right jump five seconds, clamped to 0 and _duration; at 3 s Left goes
                // to 0, and 2 s before the end Right stops at the end.
                case Key.Left: _player.Position = TimeSpan.FromSeconds(Math.Max(0, _player.Position.TotalSeconds - 5)); break;
                case Key.Right: _player.Position = TimeSpan.FromSeconds(Math.Min(_duration.TotalSeconds, _player.Position.TotalSeconds + 5)); break;
                default: handled = false; break;
            }
            e.Handled = handled;
        };

        // One yellow edge marker, carrying a chevron.
        static Thumb Handle(string glyph, CornerRadius r)
        {
            // The handle's template is built in code: a yellow Border with the corner radius the
            // caller passes, the start handle rounded on its left and the end handle on its right,
            // with the chevron centred inside.
            var f = new FrameworkElementFactory(typeof(Border));
            f.SetValue(Border.BackgroundProperty, TrimYellow);
            f.SetValue(Border.CornerRadiusProperty, r);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetValue(TextBlock.TextProperty, glyph);
            label.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            label.SetValue(TextBlock.FontSizeProperty, 13.0);
            label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x1D, 0x1D, 0x1F)));
            label.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            f.AppendChild(label);
            // Each handle is Edge wide and as tall as the 44 px strip, with a sizing cursor for
            // horizontal drags.
            return new Thumb { Width = Edge, Height = 44, Cursor = Cursors.SizeWE,
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = f } };
        }

        // Timeline row: current time, the slider with the chapter-tick canvas behind it, then the
        // total time.
        _timelineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _timelineRow.ColumnDefinitions.Add(new ColumnDefinition());
        _timelineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var posGrid = new Grid { Margin = new Thickness(10, 0, 0, 0) };
        posGrid.Children.Add(_marks);
        posGrid.Children.Add(_seek);
        // The ticks sit at the bottom of the slider's cell, under the track, and take no clicks
        // since the canvas is not hit-testable.
        _marks.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(posGrid, 1);
        Grid.SetColumn(_total, 2);
        _timelineRow.Children.Add(_time);
        _timelineRow.Children.Add(posGrid);
        _timelineRow.Children.Add(_total);

        _handleIn = Handle("‹", new CornerRadius(6, 0, 0, 6));
        _handleOut = Handle("›", new CornerRadius(0, 6, 6, 0));
        AutomationProperties.SetName(_handleIn, "Start of the part");
        AutomationProperties.SetName(_handleOut, "End of the part");
        _handleIn.DragDelta += (_, e) => DragEdge(start: true, e.HorizontalChange);
        _handleOut.DragDelta += (_, e) => DragEdge(start: false, e.HorizontalChange);
        // DragEdge already seeks during a drag; the end of the drag sets the position once more to
        // the final edge.
        _handleIn.DragCompleted += (_, _) => _player.Position = _in;
        _handleOut.DragCompleted += (_, _) => _player.Position = _out;

        // The film is inset by Edge on each side so the thumbnails cover exactly the span XOf maps
        // times onto; ClipToBounds cuts off what overhangs the rounded box.
        var filmBox = new Border { Margin = new Thickness(Edge, 0, Edge, 0), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(55, 65, 81)), ClipToBounds = true, Child = _film };
        // Children are added in z-order: dimming and frame at the back, the playhead over them,
        // and the handles last so they are on top and receive the drags.
        _trimLayer.Children.Add(_dimLeft);
        _trimLayer.Children.Add(_dimRight);
        _trimLayer.Children.Add(_trimFrame);
        _trimLayer.Children.Add(_playhead);
        _trimLayer.Children.Add(_handleIn);
        _trimLayer.Children.Add(_handleOut);
        _strip.Children.Add(filmBox);
        _strip.Children.Add(_trimLayer);
        // The handles, frame and dimming are placed in pixels, so any resize of the strip has to
        // place them again.
        _strip.SizeChanged += (_, _) => Marks();
        // Grabbing the film itself seeks there. The edge handles sit above this and keep their own drags.
        _strip.MouseLeftButtonDown += (_, e) =>
        {
            // A press inside a handle's template arrives from an element whose TemplatedParent is
            // the Thumb, so both the Thumb and its parts are excluded; otherwise the press would
            // seek as well as start the drag.
            if (e.OriginalSource is FrameworkElement f && (f == _handleIn || f.TemplatedParent == _handleIn
                || f == _handleOut || f.TemplatedParent == _handleOut)) return;
            // Before the media opens there is no duration to map x onto, so the click does
            // nothing.
            if (_duration > TimeSpan.Zero) _player.Position = TimeOf(e.GetPosition(_strip).X);
        };

        var clear = Tb("Cancel", "Leave trimming without changing anything  (Esc)", (_, _) => LeaveTrim());
        // Both buttons go to Edit: false saves the video without the chosen part, true saves only
        // the chosen part.
        _remove = Tb("Cut this part out", "Save a new video without the part between the yellow edges (the original stays untouched)", async (_, _) => await Edit(false));
        _keep = Tb("Keep only this", "Save a new video with just the part between the yellow edges (the original stays untouched)", async (_, _) => await Edit(true));
        _keep.Style = (Style)Application.Current.FindResource("Primary");
        // The three trim-row buttons share one height, padding and margin.
        foreach (var b in new[] { clear, _remove, _keep })
        { b.Height = 30; b.Padding = new Thickness(14, 0, 14, 0); b.Margin = new Thickness(4, 0, 4, 0); }
        _clearMarks = clear;
        _trimRow.Children.Add(_strip);
        _trimRow.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0),
            Children = { clear, _remove, _keep } });
        _trimRow.Children.Add(_trimInfo);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(_dims, Dock.Right);
        footer.Children.Add(_dims);
        footer.Children.Add(new StackPanel { Children = { _title, _sub } });
        // The recording time comes from the file's last write time; when the file is missing it is
        // the current time.
        var recorded = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
        // The saved summary's title when it has one, otherwise the file name without its
        // extension.
        _title.Text = VideoSummaries.Load(path)?.Title is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(path);
        // The day is shown relative to today: a file written yesterday at 14:05 shows the
        // Yesterday label and 14:05, and older ones show month, day and time.
        _sub.Text = recorded.Date == DateTime.Today ? $"{L.T("Today")} {recorded:HH:mm}"
            : recorded.Date == DateTime.Today.AddDays(-1) ? $"{L.T("Yesterday")} {recorded:HH:mm}"
            : $"{recorded:MMM d, HH:mm}";

        // The video has its own size, so the window fits it and the image fills the work area
        // instead of being windowboxed in a 1600x900 frame.
        _frameBox = new Border { Background = Brushes.Transparent, Child = _player,
            Effect = (System.Windows.Media.Effects.Effect)Application.Current.FindResource("LiftShadow") };
        // Size used until MediaOpened sets the video's own; the Viewbox scales either size
        // uniformly into the space.
        _player.Width = 1600; _player.Height = 900;
        // The frame and everything that belongs to it is one block, centered under the video.
        var vb = new Viewbox { Child = _frameBox, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both,
            Margin = new Thickness(32, 24, 32, 0), VerticalAlignment = VerticalAlignment.Bottom };
        // Sits Edge below the frame and is at least 420 px wide so the trim buttons fit.
        var below = new StackPanel { Margin = new Thickness(0, Edge, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 420 };
        below.Children.Add(_timelineRow);
        below.Children.Add(_trimRow);
        below.Children.Add(footer);
        // The controls take the Viewbox's actual width, so the timeline and strip line up with the
        // scaled frame above them.
        below.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = vb });

        _status.Foreground = Theme.Brush("Ink");
        _status.FontSize = 12;
        _status.TextWrapping = TextWrapping.Wrap;
        _status.MaxWidth = 560;
        // The message rises over the unlined area between the frame and the controls, where nothing
        // else happens, so they never move.
        _statusPill = new Border { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 6, 12, 6), Background = Theme.Brush("Panel"), CornerRadius = new CornerRadius(10),
            BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(1), Child = _status,
            Effect = (System.Windows.Media.Effects.Effect)Application.Current.FindResource("CardShadow") };
        Panel.SetZIndex(_statusPill, 3);
        // Watches _status: any non-empty text shows the pill and restarts the fade, except the
        // trim hints Marks writes (starting "Marked part" or "To trim"), which change on every
        // drag and would keep popping the pill up.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(_status, (_, _) =>
        {
            var v = _status.Text ?? "";
            var show = v.Length > 0 && !v.StartsWith("Marked part", StringComparison.Ordinal) && !v.StartsWith("To trim", StringComparison.Ordinal);
            _statusPill.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _statusFade.Stop(); if (show) _statusFade.Start();
        });
        // Six seconds after the last change the pill hides; the text itself stays.
        _statusFade.Tick += (_, _) => { _statusFade.Stop(); _statusPill.Visibility = Visibility.Collapsed; };

        // Builds the muted, wrapping message shown in a side pane that has nothing yet.
        TextBlock Empty(string t) => new() { Text = L.T(t), Foreground = Theme.Brush("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };
        // The frame and its controls are one block, centered under the video
        var stage = new Grid { Background = Theme.Brush("Canvas") };
        stage.RowDefinitions.Add(new RowDefinition());
        stage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The last row keeps a share of the free height, at least 24 px, below the controls, so
        // the frame and controls sit as one block above it.
        stage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.3, GridUnitType.Star), MinHeight = 24 });
        Grid.SetRow(below, 1);
        stage.Children.Add(vb);
        stage.Children.Add(below);
        // The pill shares row 0 with the video and is raised to z-index 3, so it floats over the
        // frame without moving anything.
        stage.Children.Add(_statusPill);

        // Tab buttons get a style based on the app's "Btn" style, stretched to fill their third of
        // the tab bar.
        var tabStyle = new Style(typeof(RadioButton), (Style)Application.Current.FindResource("Btn"));
        tabStyle.Setters.Add(new Setter(HeightProperty, 26.0));
        tabStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        tabStyle.Setters.Add(new Setter(FontSizeProperty, 12.0));
        tabStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch));

        _summaryTab = TabBtn("Summary", tabStyle);
        _transcriptTab = TabBtn("Transcript", tabStyle);
        _chaptersTab = TabBtn("Chapters", tabStyle);
        _summaryEmpty = Empty("No summary yet. ✦ Enhance › Title and summary writes a title, a short summary and the key points.");
        _transcriptEmpty = Empty("No transcript yet. ✦ Enhance › Transcribe turns what is said into text, on this PC.");
        _chaptersEmpty = Empty("No chapters yet. ✦ Enhance › Chapters splits the video by what is said.");
        _summaryCard = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(16) };
        // The summary card and its empty message stack in one scrolling panel; SyncTabs shows one
        // of the two.
        _summaryPane = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new StackPanel { Children = { _summaryCard, _summaryEmpty } } };
        // The list and its empty message share a cell; SyncTabs shows the message only while the
        // list is empty.
        _transcriptPane = new Grid { Children = { _transcript, _transcriptEmpty } };
        _chaptersPane = new Grid { Children = { _chapters, _chaptersEmpty } };
        _transcript.Background = _chapters.Background = Brushes.Transparent;

        var tabBar = new Border { Background = Theme.Brush("Canvas"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2), Margin = new Thickness(16, 16, 16, 0),
            Child = new UniformGrid { Columns = 3, Children = { _summaryTab, _transcriptTab, _chaptersTab } } };
        DockPanel.SetDock(tabBar, Dock.Top);

        _sidePanel = new Border { Width = 280, Background = Theme.Brush("Panel"),
            BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new DockPanel { Children = { tabBar, new Grid { Children = { _summaryPane, _transcriptPane, _chaptersPane } } } } };
        DockPanel.SetDock(_sidePanel, Dock.Right);


        // Each list item's Tag holds its start as a TimeSpan, so selecting a line or chapter seeks
        // there.
        _transcript.SelectionChanged += (_, _) => { if (_transcript.SelectedItem is ListBoxItem li && li.Tag is TimeSpan t) _player.Position = t; };
        _chapters.SelectionChanged += (_, _) => { if (_chapters.SelectedItem is ListBoxItem li && li.Tag is TimeSpan t) _player.Position = t; };

        var dock = new DockPanel();
        dock.Children.Add(barBorder);
        dock.Children.Add(_sidePanel);
        dock.Children.Add(stage);
        Content = dock;
        // A transcript written beside the recording appears without asking
        var srt = Path.ChangeExtension(path, ".srt");
        if (File.Exists(srt)) ShowTranscript(ParseSrt(File.ReadAllText(srt)));
        else if (global::Clip.Share.Collaboration.LoadChapters(path) is { Count: > 0 }) ShowTranscript([]);
        if (VideoSummaries.Load(path) is { } saved) ShowSummary(saved);
        // A default tab is picked only when loading the summary or transcript did not already
        // check one: the transcript if it has lines, else the summary.
        if (_summaryTab.IsChecked != true && _transcriptTab.IsChecked != true && _chaptersTab.IsChecked != true)
            (_transcript.Items.Count > 0 ? _transcriptTab : _summaryTab).IsChecked = true;
        SyncTabs();
        // The panel's starting state comes from the saved setting.
        ShowSidePanel(AiSettings.Load().VideoSidePanel);

        _player.MediaOpened += (_, _) =>
        {
            // A stream without a known duration leaves _duration at zero, which keeps HasMarks
            // false and stops clicks and drags from seeking by position.
            _duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : TimeSpan.Zero;
            // Size the frame to the video.
            if (_player.NaturalVideoWidth > 0 && _player.NaturalVideoHeight > 0)
            {
                // The player takes the video's natural pixel size and the Viewbox scales it, so
                // the frame has the video's own aspect ratio.
                _player.Width = _player.NaturalVideoWidth; _player.Height = _player.NaturalVideoHeight;
                _dims.Text = $"{_player.NaturalVideoWidth} × {_player.NaturalVideoHeight}";
                // Rounded corners that scale with the frame: 16px at 1920 wide.
                var r = Math.Max(8, _player.NaturalVideoWidth / 120.0);
                _frameBox.Clip = new RectangleGeometry(new Rect(0, 0, _player.NaturalVideoWidth, _player.NaturalVideoHeight), r, r);
            }
            _total.Text = Short(_duration);
            // The length is appended to the date line, giving both when and how long.
            _sub.Text += "  ·  " + Short(_duration);
            _seek.Maximum = _duration.TotalSeconds;
            // The whole video starts selected, so HasMarks is false until an edge moves.
            _out = _duration;
            Marks();
            // It plays when asked; it doesn't take over the screen the moment it opens
            _player.Pause();
        };
        // At the end the player is paused and the button and flag go back to Play, so the next
        // Play starts from where the user seeks.
        _player.MediaEnded += (_, _) => { _player.Pause(); _playing = false; _play.Content = L.T("▶ Play"); };
        // The slider's thumb drag is tracked so the timer stops overwriting the value while the
        // user holds it.
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _dragging = false;
            _player.Position = TimeSpan.FromSeconds(_seek.Value);
        }));
        // The timer copies the player position into the slider each tick; those writes differ from
        // the position by less than 0.3 s and cause no seek, while a click or drag does. At 10.1 s
        // a click at 42 jumps; a tick writing 10.2 does not.
        _seek.ValueChanged += (_, e) => { if (_dragging || Math.Abs(e.NewValue - _player.Position.TotalSeconds) > 0.3) _player.Position = TimeSpan.FromSeconds(e.NewValue); };
        // Runs every 100 ms; the slider is left alone during a drag, and the playhead moves only
        // while the strip is shown.
        _timer.Tick += (_, _) => { if (!_dragging) _seek.Value = _player.Position.TotalSeconds; _time.Text = Short(_player.Position); if (_trimming) PlacePlayhead(); };

        // The source is set only once the window is loaded; Play opens the media and MediaOpened
        // then pauses it.
        Loaded += (_, _) => { _player.Source = new Uri(_path); _player.Play(); _timer.Start(); };
        // Sign in up front rather than at the export button halfway through a cut
        ContentRendered += (_, _) => global::Clip.Setup.SignInNudge.BeforeEdit(this);
        // Closing stops the polling timer and closes the player's media.
        Closed += (_, _) => { _timer.Stop(); _player.Close(); };
        // Chapter ticks and trim overlays are in pixels and are redrawn whenever the window or
        // slider changes size.
        SizeChanged += (_, _) => Marks();
        _seek.SizeChanged += (_, _) => Marks();
    }

    /// <summary>
    /// All three tabs share one group name, so checking one unchecks the others; each check shows
    /// the matching pane through SyncTabs.
    /// </summary>
    RadioButton TabBtn(string t, Style style)
    {
        var b = new RadioButton { Content = L.T(t), GroupName = "videoside", Style = style };
        b.Checked += (_, _) => SyncTabs();
        return b;
    }

    /// <summary>
    /// Builds a muted, wrapping heading docked to the top of a DockPanel.
    /// </summary>
    static TextBlock Header(string s)
    {
        var t = new TextBlock
        {
            Text = s, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brush("Muted"), Margin = new Thickness(12, 10, 12, 6),
            TextWrapping = TextWrapping.Wrap // narrow window: headings wrap rather than hide behind a scrollbar
        };
        DockPanel.SetDock(t, Dock.Top);
        return t;
    }

    /// <summary>Where the AI comes from, asked each time so one set up while the window is open is used; else the one handed in.</summary>
    public Func<Clip.Ai.IAiService?>? AiSource { get; set; }
    /// <summary>
    /// The getter asks AiSource each time, so a service set up while the window is open is used;
    /// when AiSource is null or returns null, the one assigned through the setter is used. The
    /// setter only stores that fallback.
    /// </summary>
    public Clip.Ai.IAiService? AiService { get => AiSource?.Invoke() ?? _givenAi; set => _givenAi = value; }
    Clip.Ai.IAiService? _givenAi;
    /// <summary>
    /// Receives the step pictures and the written guide; when it is null the guide is still made
    /// and kept in LastGuide.
    /// </summary>
    public Func<IReadOnlyList<Clip.Model.ClipDocument>, Clip.Guides.Guide, Task>? GuideWriter { get; set; }

    // The generated title and summary, so sharing the link can include them
    internal VideoSummary? Summary { get; private set; }
    /// <summary>
    /// Rebuilds the card from scratch on each call, so a new summary replaces the old one, then
    /// switches to the Summary tab.
    /// </summary>
    internal void ShowSummary(VideoSummary s)
    {
        Summary = s;
        _summaryCard.Children.Clear();
        _summaryCard.Children.Add(new TextBlock { Text = s.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        _summaryCard.Children.Add(new TextBlock { Text = s.Summary, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0), FontSize = 13 });
        foreach (var p in s.Points)
            _summaryCard.Children.Add(new TextBlock { Text = "•  " + p, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0), FontSize = 12.5, Foreground = Theme.Brush("Muted") });
        // The copy button is recreated with the card so it belongs to the current summary.
        var copyMessage = Tb("Copy message", "The message for the link (with the link, once it's shared)", (_, _) => CopyMessage());
        copyMessage.HorizontalAlignment = HorizontalAlignment.Left; copyMessage.Margin = new Thickness(0, 8, 0, 4);
        _summaryCard.Children.Add(copyMessage);
        if (s.ByAi) _summaryCard.Children.Add(new TextBlock { Text = L.T("Written by your AI"),
            FontSize = 11, Foreground = Theme.Brush("Muted"), Margin = new Thickness(0, 4, 0, 0) });
        _summaryCard.Visibility = Visibility.Visible;
        // Only a non-empty title replaces the window's title line.
        if (!string.IsNullOrEmpty(s.Title)) _title.Text = s.Title;
        _summaryTab.IsChecked = true;
        SyncTabs();
    }

    internal string MessageText()
    {
        // The URL is the one from this window's last share, or the link already saved for this
        // file. With a URL the message includes it; without one it is the summary's message, or
        // just the file name when there is no summary.
        var url = LastShareUrl ?? SolvivanLinks.For(_path)?.Url;
        var s = Summary ?? VideoSummaries.Load(_path);
        return url != null
            ? VideoSummaries.MessageWithLink(s, url, Path.GetFileNameWithoutExtension(_path))
            : s?.Message ?? Path.GetFileNameWithoutExtension(_path);
    }

    void CopyMessage()
    {
        var text = MessageText();
        // The status wording depends on whether the copied text contains a URL, judged by "://".
        _status.Text = SafeClipboard.SetText(text)
            ? (text.Contains("://") ? "Message and link copied. Paste it into chat or email." : "Message copied. Share a link to include it.")
            : SafeClipboard.Busy;
    }

    async Task SummaryAsync()
    {
        var segs = await SegmentsAsync();
        if (segs == null) return;                 // nothing spoken, message already set
        // The window stays disabled while the text is written, so no second task starts alongside.
        IsEnabled = false; _status.Text = (AiService is { Configured: true } ? AiService.Name + " is writing" : "Writing") + " a title and summary…";
        try
        {
            // The AI service may be null or not configured; ByAi on the result tells which kind of
            // summary came back and picks the status text.
            var s = await VideoSummaries.MakeAsync(_path, segs, AiService);
            ShowSummary(s);
            _status.Text = s.ByAi ? "Title and summary added. They show under the video when you share a link."
                : "Title and summary added from the first words (set up AI in Settings for better ones).";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    // The transcript, transcribing first when the recording doesn't have one yet
    async Task<List<Clip.Ai.TranscriptSegment>?> SegmentsAsync()
    {
        // Transcribes when there is no .srt yet; a null return means there is still none
        // (transcription unavailable or failed) or it holds no speech, and the status already says
        // so.
        var srt = Path.ChangeExtension(_path, ".srt");
        if (!File.Exists(srt)) await TranscribeAsync();
        if (!File.Exists(srt)) return null;
        var segs = ParseSrt(File.ReadAllText(srt));
        if (segs.Count == 0) { _status.Text = "No speech in this video."; return null; }
        return segs;
    }

    // Turn the video's speech into a guide: one step per screenshot, chosen from the transcript.
    async Task GuideFromVideoAsync()
    {
        var srt = Path.ChangeExtension(_path, ".srt");
        // Transcription is attempted only when the transcriber is available; otherwise the guide
        // is built from an empty segment list.
        if (!File.Exists(srt) && global::Clip.Ai.Transcriber.Available) await TranscribeAsync();
        var segs = File.Exists(srt) ? ParseSrt(File.ReadAllText(srt)) : [];
        IsEnabled = false;
        try
        {
            // Steps come back with the transcript segments that belong to each, reported as a
            // fraction for the status text.
            var (steps, stepSegs) = await global::Clip.Guides.VideoGuide.BuildStepsAsync(_path, segs,
                new Progress<double>(p => _status.Text = $"Picking the steps… {p:P0}"));
            if (steps.Count == 0) { _status.Text = "Nothing to make steps from."; return; }
            _status.Text = (AiService is { Configured: true } ? AiService.Name + " is writing" : "Writing") + " the guide…";
            var guide = await global::Clip.Guides.VideoGuide.WriteAsync(_path, steps, stepSegs, AiService);
            LastGuide = guide;
            // The guide is kept in LastGuide first, so it exists even when no GuideWriter is set.
            if (GuideWriter != null) await GuideWriter(steps, guide);
            _status.Text = $"Guide ready: {steps.Count} steps. Edit them, then export to Word, PDF or a web page.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal Clip.Guides.Guide? LastGuide { get; private set; }

    // Captions in other languages: transcribe first if needed, then see what's left.
    async Task TranslateAsync(string? lang = null)
    {
        // Translation needs a configured AI service; without one nothing is transcribed and the
        // user is pointed to the settings.
        if (AiService is not { Configured: true })
        { _status.Text = "Captions in other languages need AI. Add a key in Settings → AI."; return; }
        var segs = await SegmentsAsync();
        if (segs == null) return;
        if (lang == null)
        {
            // With no language passed in, the user picks one by name; a cancelled choice stops
            // here.
            var pick = Prompt.Choose(this, "Captions in another language", "Translate the captions into:",
                VideoSummaries.Languages.Select(l => l.Name).ToArray());
            if (pick == null) return;
            lang = VideoSummaries.Languages.First(l => l.Name == pick).Code;
        }
        // The language's display name, or the code itself when the lookup yields no name.
        var name = VideoSummaries.Languages.FirstOrDefault(l => l.Code == lang).Name ?? lang;
        IsEnabled = false;
        try
        {
            await VideoSummaries.TranslateAsync(_path, segs, lang, AiService,
                new Progress<double>(p => _status.Text = $"Translating the captions into {name}… {p:P0}"));
            // Lists every caption language now saved for this file, new one included, by name.
            var have = VideoSummaries.CaptionLanguages(_path);
            _status.Text = name + " captions saved. Viewers of a link can pick: "
                + string.Join(", ", have.Select(c => VideoSummaries.Languages.First(l => l.Code == c).Name)) + ".";
            // A shared video picks them up the next time it's uploaded
            if (SolvivanLinks.For(_path) is { Id: var id })
                await LinkExtras.UploadAsync(id, _path);
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    // What is kept beside a video: its words, chapters, title and summary, clicks.
    static readonly string[] Sidecars = [".srt", ".words.json", ".chapters.json", ".summary.json", ".clicks.json"];

    /// <summary>The covered video beside the original, as "… (private details hidden).mp4".</summary>
    internal static string CoveredCopy(string path, VideoPrivacy.Result r)
    {
        // The covered video is copied beside the source as "<name> (private details hidden).mp4",
        // replacing any earlier one.
        var outPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (private details hidden).mp4");
        File.Copy(r.Path, outPath, overwrite: true);
        // Give the copy its words and chapters too, or the editor is blank when it opens.
        foreach (var side in Sidecars)
            if (File.Exists(Path.ChangeExtension(path, side))) File.Copy(Path.ChangeExtension(path, side), Path.ChangeExtension(outPath, side), overwrite: true);
        // Translated captions live at their own per-language paths, so they are copied one
        // language at a time.
        foreach (var lang in VideoSummaries.CaptionLanguages(path))
            File.Copy(VideoSummaries.CaptionsPath(path, lang), VideoSummaries.CaptionsPath(outPath, lang), overwrite: true);
        return outPath;
    }

    async Task HidePrivateAsync()
    {
        IsEnabled = false;
        _status.Text = "Checking every moment of the video for private details (on this PC)…";
        try
        {
            // The covering runs over the whole video and reports progress as a fraction; r.Changed
            // is false when nothing was found to cover.
            var r = await VideoPrivacy.CoverAsync(_path, new Progress<double>(p => _status.Text = $"Checking the video for private details… {p:P0}"));
            // When nothing was found no file is made and nothing is added to the library.
            if (!r.Changed)
            { _status.Text = "No private details found (emails, card numbers, keys, passwords, phone numbers)."; return; }
            // LastHidden is kept so a later share can say what was covered.
            var outPath = CoveredCopy(_path, r);
            LastHidden = r;
            await AddDerived(outPath, "private details hidden");
            _status.Text = r.Finds.Count > 0 ? $"Covered {VideoPrivacy.Describe(r.Finds)}, made {Path.GetFileName(outPath)}."
                : $"Made {Path.GetFileName(outPath)}.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>What the last run covered, so sharing says what it hid.</summary>
    internal VideoPrivacy.Result? LastHidden { get; private set; }
    /// <summary>The chapters when they've been made: their full titles, and their ticks under the scrub line.</summary>
    internal List<Clip.Share.Collaboration.Chapter>? ChapterList { get; private set; }
    internal string? LastShareUrl { get; private set; }
    /// <summary>
    /// Transcribes first when there is no .srt; if there is still none afterwards, no chapters are
    /// made.
    /// </summary>
    async Task ChaptersAsync()
    {
        var srt = Path.ChangeExtension(_path, ".srt");
        if (!File.Exists(srt)) await TranscribeAsync();
        if (!File.Exists(srt)) return;
        IsEnabled = false;
        _status.Text = (AiService is { Configured: true } ? AiService.Name + " is finding" : "Finding") + " chapters…";
        try
        {
            var segs = ParseSrt(File.ReadAllText(srt));
            // The new list replaces any loaded chapters; ShowTranscript then refills both lists,
            // and its Marks call draws the ticks.
            ChapterList = await global::Clip.Share.Collaboration.MakeChaptersAsync(_path, segs, AiService);
            ShowTranscript(segs);
            _status.Text = ChapterList.Count == 0 ? "No speech to make chapters from." : $"{ChapterList.Count} chapters: click one to jump there. They're included when you share a link.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>The last result's file path.</summary>
    internal string? LastOutput { get; private set; }

    /// <summary>Zoom in smoothly on each click the recorder noted alongside the video.</summary>
    async Task AutoZoomAsync()
    {
        // Clicks come from a file beside the video; a video with none gets a message and no new
        // file.
        var clicks = AutoZoom.LoadClicks(_path);
        if (clicks.Count == 0)
        { _status.Text = "No clicks were recorded in this video (record with Solvivan to use auto-zoom)."; return; }
        IsEnabled = false;
        try
        {
            // The output goes beside the source as "<name> (zoom).mp4".
            var outPath = Path.Combine(Path.GetDirectoryName(_path)!,
                Path.GetFileNameWithoutExtension(_path) + " (zoom).mp4");
            var progress = new Progress<double>(p => _status.Text = $"Auto-zoom… {p:P0}");
            // Rendering runs on a pool thread so the window stays responsive; the Progress reports
            // are posted back to the UI thread.
            await Task.Run(() => AutoZoom.Render(_path, outPath, clicks, progress));
            await AddDerived(outPath, "zoom");
            _status.Text = $"Made {Path.GetFileName(outPath)}, zooms on {clicks.Count} click(s).";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>Cut the silences out using the transcript's timestamps.</summary>
    async Task CutPausesAsync()
    {
        // The transcript it edits by, made on request when there isn't one yet.
        var srt = Path.ChangeExtension(_path, ".srt");
        if (!File.Exists(srt)) await TranscribeAsync();
        if (!File.Exists(srt)) return;
        IsEnabled = false;
        _status.Text = "Removing pauses…";
        try
        {
            // The transcript's timestamps decide where the silences are; 1.2 and 0.25 are fixed
            // values passed through to CutSilencesAsync.
            var outPath = await AutoZoom.CutSilencesAsync(_path, ParseSrt(File.ReadAllText(srt)), 1.2, 0.25);
            await AddDerived(outPath, "no pauses");
            _status.Text = $"Made {Path.GetFileName(outPath)}.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal TextEditWindow? LastTextEditor { get; private set; }

    /// <summary>Edit the video by its words: cut them out of the transcript, cut them out of the video.</summary>
    async void EditByText()
    {
        // The text editor needs a transcript, so one is made first; without one the editor does
        // not open.
        if (!File.Exists(Path.ChangeExtension(_path, ".srt"))) await TranscribeAsync();
        if (!File.Exists(Path.ChangeExtension(_path, ".srt"))) return;
        // Each edited video the editor saves comes back through AddDerived, so it joins the
        // library and opens like other results.
        LastTextEditor = new TextEditWindow(_path, edited => AddDerived(edited, "edited")) { Owner = this };
        LastTextEditor.Show();
    }

    async Task AddDerived(string outPath, string tag)
    {
        // A fresh id names both the library entry and its thumbnail file.
        var id = Guid.NewGuid().ToString("N");
        // The thumbnail is best effort: if it cannot be made the entry is still added.
        try { await SaveThumb(id, outPath); } catch { }
        // Adds or updates the library entry for the new file, kind "video", tagged with what made
        // it.
        _library.UpsertMedia(new MediaEntry(id, outPath, DateTime.Now,
            Path.GetFileNameWithoutExtension(outPath), "Solvivan recorder", "video", tag, ""));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        LastOutput = outPath;
        // It opens here to be worked on next.
        LastDerived = new VideoWindow(outPath, _library, _openImage)
        { AiSource = AiSource, AiService = _givenAi, GuideWriter = GuideWriter };
        // The derived window's library events are passed on through this window's event.
        LastDerived.LibraryChanged += (s, e) => LibraryChanged?.Invoke(s, e);
        LastDerived.Show();
    }

    async Task ShareLinkAsync()
    {
        IsEnabled = false;
        _status.Text = "Uploading…";
        try
        {
            // Upload progress arrives as text and goes straight into the status line.
            LastShareUrl = await global::Clip.Share.Collaboration.ShareVideoAsync(_path,
                Path.GetFileNameWithoutExtension(_path), progress: new Progress<string>(t => _status.Text = t));
            SafeClipboard.SetText(LastShareUrl);
            // The URL is put on the clipboard; the status adds what the shared copy had covered
            // when the link code reports it.
            _status.Text = "Link copied: " + LastShareUrl + (SolvivanLinks.LastHidden is { } r ? " · covered " + r + " in the shared copy" : "");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    // The speech as something to read and click, with each part's time on it so a line
    // is also somewhere to go (podcasts, screen recordings, recorded meetings).
    // Jump to the named chapters then the spoken lines.
    void ShowTranscript(List<Clip.Ai.TranscriptSegment> segs)
    {
        // Both lists are rebuilt from scratch, so calling again replaces rather than appends.
        _transcript.Items.Clear();
        _chapters.Items.Clear();
        // Chapters made in this window win over the saved ones; with neither the list stays empty.
        foreach (var ch in ChapterList ?? global::Clip.Share.Collaboration.LoadChapters(_path) ?? [])
        {
            // Chapter starts are seconds; they become TimeSpan tags so selection can seek.
            var item = new ListBoxItem { Tag = TimeSpan.FromSeconds(ch.T), Padding = new Thickness(10, 7, 10, 7) };
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 230, FontWeight = FontWeights.SemiBold };
            t.Inlines.Add(new System.Windows.Documents.Run("▸ " + Fmt(TimeSpan.FromSeconds(ch.T)) + "  ") { Foreground = Theme.Brush("Accent") });
            t.Inlines.Add(new System.Windows.Documents.Run(ch.Title));
            item.Content = t;
            _chapters.Items.Add(item);
        }
        foreach (var s in segs)
        {
            var item = new ListBoxItem { Tag = s.Start, Padding = new Thickness(10, 6, 10, 6) };
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 230 };
            t.Inlines.Add(new System.Windows.Documents.Run(Fmt(s.Start) + "  ") { Foreground = Theme.Brush("Accent") });
            t.Inlines.Add(new System.Windows.Documents.Run(s.Text));
            item.Content = t;
            _transcript.Items.Add(item);
        }
        // Unless the user is on the Summary tab, the first tab with content is chosen: Transcript,
        // then Chapters, then Summary.
        if (_summaryTab.IsChecked != true)
            (_transcript.Items.Count > 0 ? _transcriptTab : _chapters.Items.Count > 0 ? _chaptersTab : _summaryTab).IsChecked = true;
        SyncTabs();
        // Redraws so the chapter ticks under the slider match the new list.
        Marks();
    }

    void SyncTabs()
    {
        // Returns if called before the constructor has built the panes.
        if (_summaryPane == null || _transcriptPane == null || _chaptersPane == null) return;
        // The panes share one grid cell; Hidden keeps each one's layout while only the checked one
        // is seen.
        _summaryPane.Visibility = _summaryTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        _transcriptPane.Visibility = _transcriptTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        _chaptersPane.Visibility = _chaptersTab.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        _summaryEmpty.Visibility = _summaryCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _transcriptEmpty.Visibility = _transcript.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        _chaptersEmpty.Visibility = _chapters.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // While transcribing, the empty transcript tab shows the progress.
        if (_speech != null && _transcript.Items.Count == 0) _transcriptEmpty.Text = _speech;
    }

    /// <summary>
    /// Updates the toggle, the panel, and the top bar's second column together, so the centred
    /// buttons move with the panel.
    /// </summary>
    internal void ShowSidePanel(bool show) { _sideToggle.IsChecked = show;
        _sidePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _topSideCol.Width = new GridLength(show ? _sidePanel.Width : 0); }

    static List<Clip.Ai.TranscriptSegment> ParseSrt(string srt)
    {
        // Timestamps have the form 00:01:02,500; one that fails to parse throws and its block is
        // skipped.
        TimeSpan T(string s) => TimeSpan.ParseExact(s.Trim(), @"hh\:mm\:ss\,fff", null);
        var list = new List<Clip.Ai.TranscriptSegment>();
        // Carriage returns are removed first so blocks split on a blank line for both line-ending
        // styles.
        foreach (var block in srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            // A block needs an index line, a time line and at least one text line; text lines are
            // joined with spaces.
            if (lines.Length < 3) continue;
            var times = lines[1].Split(" --> ");
            if (times.Length != 2) continue;
            try { list.Add(new Clip.Ai.TranscriptSegment(T(times[0]), T(times[1]), string.Join(" ", lines.Skip(2)))); }
            catch { }
        }
        return list;
    }

    async Task TranscribeAsync()
    {
        // Without a transcriber the settings dialog opens and nothing is transcribed.
        if (!global::Clip.Ai.Transcriber.Available)
        { Dialogs.Settings(this, null); return; }
        IsEnabled = false;
        _status.Text = "Transcribing on this PC…";
        try
        {
            var segs = await global::Clip.Ai.Transcriber.TranscribeAsync(_path,
                new Progress<TimeSpan>(t => _status.Text = $"Transcribing on this PC… {Fmt(t)} / {Fmt(_duration)}"));
            var srt = Path.ChangeExtension(_path, ".srt");
            // The .srt beside the video is what later steps read; the word timings are saved
            // separately by SaveWords.
            File.WriteAllText(srt, global::Clip.Ai.Transcriber.ToSrt(segs));
            global::Clip.Ai.Transcriber.SaveWords(_path, segs);
            // The plain text goes into the library so searches find the video by what is said.
            _library.SetMediaText(_path, global::Clip.Ai.Transcriber.ToText(segs));
            LibraryChanged?.Invoke(this, EventArgs.Empty);
            ShowTranscript(segs);
            _status.Text = segs.Count == 0 ? "No speech found." : $"Transcribed {segs.Count} segments · saved subtitles (.srt) · words are now searchable in the library.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    internal ContextMenu? LastMenu { get; private set; }
    internal Button EnhanceButton { get; }
    internal Button ShareButton { get; }

    /// <summary>
    /// Builds and opens a drop-down under its button; a header of "-" makes a separator. Each item
    /// runs its action on click, and LastMenu keeps the menu for RunMenu.
    /// </summary>
    ContextMenu Menu(Button owner, params (string Header, string Tip, Action Run)[] items)
    {
        var m = new ContextMenu { PlacementTarget = owner, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 6 };
        foreach (var (header, tip, run) in items)
            if (header == "-") m.Items.Add(new Separator());
            else { var mi = new MenuItem { Header = L.T(header), ToolTip = tip }; mi.Click += (_, _) => run(); m.Items.Add(mi); }
        LastMenu = m;
        m.IsOpen = true;
        return m;
    }

    void ShowEnhance()
    {
        // The first item reads "Transcribe again" when an .srt already exists. The actions start
        // the async tasks without awaiting them; each task reports through the status line.
        Menu(EnhanceButton,
            (File.Exists(Path.ChangeExtension(_path, ".srt")) ? "Transcribe again" : "Transcribe", "Turn speech into text on this PC. Click a line to jump there", () => TranscribeAsync()),
            ("-", null!, () => { }),
            ("Auto-zoom on clicks", "Zoom in smoothly wherever you clicked while recording (makes a new video)", () => AutoZoomAsync()),
            ("Edit by text…", "Cut words from the transcript and they're cut from the video. Remove ums and long pauses too", () => EditByText()),
            ("Cut pauses", "Remove long silences between what you say (makes a new video)", () => CutPausesAsync()),
            ("Chapters", "Split the video into named chapters from what is said (transcribes first if needed)", () => ChaptersAsync()),
            ("-", null!, () => { }),
            ("Title and summary", "A title, a short summary and key points from what is said. Shown under the video on its link", () => SummaryAsync()),
            ("Make a step-by-step guide", "Turn this video into written steps with pictures (each click becomes a step)", () => GuideFromVideoAsync()),
            ("Captions in another language…", "Translate the captions (AI); viewers of a link pick the language", () => TranslateAsync()),
            ("Hide private details", "Cover emails, card numbers, keys and passwords wherever they appear (makes a new video)", () => HidePrivateAsync()));
    }

    void CopyFile()
    {
        // The file itself goes on the clipboard; SafeClipboard.Busy is shown when setting it
        // fails.
        _status.Text = SafeClipboard.SetFiles(new[] { _path })
            ? "Copied: paste it into chat, mail or Explorer."
            : SafeClipboard.Busy;
    }

    async Task SaveAsAsync()
    {
        // The dialog offers MP4 or GIF, suggesting the video's name; cancelling returns null and
        // nothing happens.
        var dest = Prompt.SaveFile(this, "Video (MP4)|*.mp4|Animated GIF|*.gif", Path.GetFileNameWithoutExtension(_path) + ".mp4");
        if (dest == null) return;
        // A .gif name exports an animated GIF; anything else is a copy of the video.
        if (Path.GetExtension(dest).Equals(".gif", StringComparison.OrdinalIgnoreCase))
        { await ExportGif(dest); return; }
        try
        {
            // Copying only when the target differs from the source path, compared
            // case-insensitively, so saving over the video itself does not copy it onto itself.
            if (!Path.GetFullPath(dest).Equals(Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
                File.Copy(_path, dest, overwrite: true);
            _status.Text = "Saved " + Path.GetFileName(dest);
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    void ShowShare()
    {
        // When links cannot be made, the menu offers only copying and showing the file in
        // Explorer.
        if (!SolvivanLinks.CanShare) { Menu(ShareButton,
            ("Copy file", "Paste the video into chat, mail or Explorer", () => CopyFile()),
            ("Show in folder", null!, () => Prompt.Shell("explorer.exe", "/select,\"" + _path + "\""))); return; }
        ShowShareWithLinks();
    }

    void ShowShareWithLinks()
    {
        Menu(ShareButton,
            ("Share link…", "A link anyone can watch, with captions, chapters, comments and reactions (private details are covered first)", () => ShareLinkAsync()),
            ("Copy link with a message", "The video's message and its link, ready to paste into chat or email", () => CopyLinkWithMessageAsync()),
            ("Copy embed code", "Play it inside Notion, Confluence, Jira, a help centre or a web page (shares a link first if needed)", () => CopyEmbedAsync()),
            ("Show in folder", null!, () => Prompt.Shell("explorer.exe", "/select,\"" + _path + "\"")));
    }


    /// <summary>The text and the URL together, so a pasted message tells the viewer what
    /// they're about to watch.</summary>
    async Task CopyLinkWithMessageAsync()
    {
        // Shares first when there is no link; if there is still none (the upload failed), nothing
        // is copied.
        if (LastShareUrl == null && SolvivanLinks.For(_path) == null) await ShareLinkAsync();
        if (LastShareUrl == null && SolvivanLinks.For(_path) == null) return;
        // Without a summary yet, one is written first so the message has a title.
        if (Summary == null && VideoSummaries.Load(_path) == null && File.Exists(Path.ChangeExtension(_path, ".srt")))
            await SummaryAsync();
        CopyMessage();
    }

    async Task CopyEmbedAsync()
    {
        if (SolvivanLinks.For(_path) == null) await ShareLinkAsync();
        // The embed code is made from the saved link, which a share just made may have created.
        if (SolvivanLinks.For(_path) is not { } link) return;
        var code = await SolvivanLinks.EmbedCodeAsync(link);
        _status.Text = SafeClipboard.SetText(code)
            ? "Embed code copied: paste it into Notion, Confluence, Jira or a web page."
            : SafeClipboard.Busy;
    }

    /// <summary>
    /// Entry points that let tests run the menu tasks directly and await them.
    /// </summary>
    internal Task SummaryForTest() => SummaryAsync();
    internal Task GuideForTest() => GuideFromVideoAsync();
    internal Task TranslateForTest(string lang) => TranslateAsync(lang);
    internal Task HidePrivateForTest() => HidePrivateAsync();
    internal Task CopyLinkWithMessageForTest() => CopyLinkWithMessageAsync();
    internal VideoWindow? LastDerived { get; private set; }

    /// <summary>
    /// Clicks the button to build the menu, then clicks the first item whose header equals the text
    /// or starts with it, and closes the menu.
    /// </summary>
    internal void RunMenu(Button owner, string header)
    {
        owner.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        LastMenu!.Items.OfType<MenuItem>().First(i => (string)i.Header == header || ((string)i.Header).StartsWith(header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        LastMenu!.IsOpen = false;
    }

    /// <summary>
    /// Builds a small muted, semibold label with a right margin.
    /// </summary>
    static TextBlock Caption(string text) => new()
    {
        Text = L.T(text), FontSize = 11, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
    };

    /// <summary>
    /// The latest transcription message; SyncTabs shows it in the empty transcript pane, and Marks
    /// does not overwrite the status with trim hints while it is set and trim mode is off.
    /// </summary>
    string? _speech;   // what is being written, kept so the transcript places can show it too

    /// <summary>
    /// Called with the position transcription has reached; zero or less shows the message without a
    /// position.
    /// </summary>
    internal void ShowTranscribing(TimeSpan done)
    {
        _speech = _status.Text = done <= TimeSpan.Zero ? "Transcribing on this PC…"
            : "Transcribing on this PC… " + Fmt(done) + " / " + Fmt(_duration);
        SyncTabs();   // within an open window the message is watched where it's being written
    }

    /// <summary>
    /// Null means transcription failed; an empty list means no speech; otherwise the lines are
    /// shown and the status says how many.
    /// </summary>
    internal void TranscriptDone(List<Clip.Ai.TranscriptSegment>? segs)
    {
        if (segs == null) { _speech = _status.Text = "Transcription failed: try ✦ Enhance › Transcribe."; return; }
        if (segs.Count > 0) ShowTranscript(segs);
        _speech = _status.Text = segs.Count == 0 ? "No speech found in this recording."
            : $"Transcribed {segs.Count} lines · words are searchable in the library · click a line to jump there.";
    }

    /// <summary>
    /// Always two-digit minutes and tenths of a second: 65.3 s gives 01:05.3.
    /// </summary>
    static string Fmt(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}";

    /// <summary>
    /// A secondary-style button with a tooltip and click handler; its text is used as given.
    /// </summary>
    static Button Tb(string text, string tip, RoutedEventHandler click)
    {
        var b = new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 2, 6, 2), Style = (Style)Application.Current.FindResource("Secondary"),
            Padding = new Thickness(11, 5, 11, 5) };
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Frozen, so the one brush can be shared by the handles' templates and the frame without being
    /// changed.
    /// </summary>
    static readonly System.Windows.Media.SolidColorBrush TrimYellow = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xC4, 0x19)));
    static System.Windows.Media.SolidColorBrush Freeze(System.Windows.Media.SolidColorBrush b) { b.Freeze(); return b; }
    /// <summary>
    /// A transparent button for the player group, its text passed through L.T.
    /// </summary>
    static Button Seg(string text, string tip, RoutedEventHandler click)
    {
        var b = new Button { Content = L.T(text), ToolTip = tip, Margin = new Thickness(1, 0, 1, 0), Style = (Style)Application.Current.FindResource("Btn"),
            Height = 30, Padding = new Thickness(12, 0, 12, 0), Background = Brushes.Transparent };
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Puts the start at the play position; if the end is then not after it, the end goes back to
    /// the end of the video.
    /// </summary>
    void MarkStart()
    {
        if (!_trimming) EnterTrim();
        _in = _player.Position;
        if (_out <= _in) _out = _duration;
        Marks();
    }

    /// <summary>
    /// Puts the end at the play position; if it is then not after the start, the start goes back to
    /// zero.
    /// </summary>
    void MarkEnd()
    {
        if (!_trimming) EnterTrim();
        _out = _player.Position;
        if (_out <= _in) _in = TimeSpan.Zero;
        Marks();
    }

    /// <summary>
    /// True only when the media is open, the part is longer than 100 ms, and more than 100 ms is
    /// left out at either end. For 60 s of video, 0 to 60 is false and 5 to 60 is true.
    /// </summary>
    internal bool HasMarks => _duration > TimeSpan.Zero
        && _out - _in > TimeSpan.FromMilliseconds(100)
        // Something has to be trimmed off, or there's nothing to cut.
        && (_in > TimeSpan.FromMilliseconds(100) || _duration - _out > TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// A thin vertical line in the theme's line colour.
    /// </summary>
    static Border Sep() => new() { Width = 1, Background = Theme.Brush("Line"), Margin = new Thickness(8, 2, 8, 2) };

    /// <summary>
    /// _playing is the only record of play or pause here; the button text follows it.
    /// </summary>
    void TogglePlay()
    {
        if (_playing) _player.Pause(); else _player.Play();
        _playing = !_playing;
        _play.Content = L.T(_playing ? "❚❚ Pause" : "▶ Play");
    }

    /// <summary>
    /// Under ten seconds of video, tenths are shown: 3.4 s gives 0:03.4; longer videos show 1:05.
    /// </summary>
    string Short(TimeSpan t) => _duration > TimeSpan.Zero && _duration < TimeSpan.FromSeconds(10)
        ? $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds / 100}"
        : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    /// <summary>
    /// Swaps the timeline for the strip and highlights the Trim button.
    /// </summary>
    void EnterTrim()
    {
        _trimming = true;
        _timelineRow.Visibility = Visibility.Collapsed;
        _trimRow.Visibility = Visibility.Visible;
        TrimButton.Background = Theme.Brush("Panel");
        TrimButton.Foreground = Theme.Brush("AccentOn");
        // Playback pauses on entering, except at the very start.
        if (_player.Position > TimeSpan.Zero && _playing) TogglePlay();
        // UpdateLayout first, so the strip has an ActualWidth when Marks places the handles.
        UpdateLayout(); Marks();
        // The thumbnails are built once per window, in the background.
        if (!_filmMade) MakeFilmAsync();
    }

    /// <summary>
    /// Puts both edges back to the whole video and restores the timeline.
    /// </summary>
    void LeaveTrim()
    {
        // Leaving resets the marks, like every other editor's Cancel.
        _trimming = false; _in = TimeSpan.Zero; _out = _duration;
        _timelineRow.Visibility = Visibility.Visible;
        _trimRow.Visibility = Visibility.Collapsed;
        TrimButton.Background = Brushes.Transparent;
        // Clearing the local value lets the button's style set its text colour again.
        TrimButton.ClearValue(Control.ForegroundProperty);
        Marks();
    }

    // Ten frames across the video, laid edge to edge behind the timeline
    async Task MakeFilmAsync()
    {
        // Set first, so a second EnterTrim during the build does not start another.
        _filmMade = true;
        try
        {
            // Entering trim before the media opens waits half a second once; if the duration is
            // still unknown the flag is cleared so the next entry tries again.
            if (_duration <= TimeSpan.Zero) await Task.Delay(500);
            if (_duration <= TimeSpan.Zero) { _filmMade = false; return; }
            var comp = await Composition();
            _film.Columns = 10;
            for (int i = 0; i < 10; i++)
            {
                // Each frame is taken at the middle of its tenth: for 60 s of video that is 3, 9,
                // 15 … 57 s.
                var at = TimeSpan.FromSeconds(_duration.TotalSeconds * (i + 0.5) / 10);
                // The video's own shape, so the frames aren't cut off.
                var ar = _player.NaturalVideoHeight > 0 ? _player.NaturalVideoWidth / (double)_player.NaturalVideoHeight : 16.0 / 9;
                // 108 px high and at least 48 wide: a 16:9 video gives 192 × 108.
                var frame = await Frame(comp, at, Math.Max(48, (int)(108 * ar)), 108);
                _film.Children.Add(new Image { Source = frame, Stretch = Stretch.UniformToFill });
            }
        }
        catch { /* no composition (WinRT unavailable): the strip stays empty */ }
    }

    /// <summary>
    /// The film's width inside the two handle insets, at least 1 so the divisions in XOf and TimeOf
    /// never divide by zero.
    /// </summary>
    double StripWidth => Math.Max(1, _strip.ActualWidth - 2 * Edge);

    /// <summary>
    /// Maps a time to strip x: with a strip 528 px wide (StripWidth 500) and 100 s of video, 25 s
    /// is at 14 + 125 = 139. With no duration every time maps to Edge.
    /// </summary>
    double XOf(TimeSpan t) => Edge + StripWidth * (_duration.TotalSeconds <= 0 ? 0 : t.TotalSeconds / _duration.TotalSeconds);

    /// <summary>
    /// The inverse of XOf, clamped to the video: x = 139 in the example above gives 25 s, and any x
    /// left of Edge gives zero.
    /// </summary>
    TimeSpan TimeOf(double x) => TimeSpan.FromSeconds(Math.Clamp((x - Edge) / StripWidth, 0, 1) * _duration.TotalSeconds);

    /// <summary>
    /// Saves a new video from the chosen part and opens it; the source file is never written to.
    /// </summary>
    async Task Edit(bool keepSelection)
    {
        if (!HasMarks) { _status.Text = "Choose a part first: click Trim and drag the yellow edges."; return; }
        if (!keepSelection && _in <= TimeSpan.FromMilliseconds(100) && _duration - _out <= TimeSpan.FromMilliseconds(100))
        { _status.Text = "That would delete the whole video."; return; }
        _status.Text = "Rendering…";
        IsEnabled = false;
        try
        {
            // RenderEditAsync names the result after the source with " (trimmed)" or " (cut)" and
            // returns its path.
            var outPath = await RenderEditAsync(_path, _duration, _in, _out, keepSelection);
            _status.Text = "Saved " + Path.GetFileName(outPath);
            // Trim mode is left and the marks reset before the result opens in its own window.
            LeaveTrim();
            await AddDerived(outPath, "");   // opens it with this window's AI and guide writer
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Joins the files in the given order into one video at outPath.
    /// </summary>
    internal static async Task CombineAsync(IReadOnlyList<string> paths, string outPath)
    {
        var comp = new MediaComposition();
        foreach (var p in paths) comp.Clips.Add(await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(p)));
        // The output has to exist before it can be opened as a StorageFile, so an empty file is
        // written first.
        File.WriteAllBytes(outPath, []);
        try
        {
            var f = await StorageFile.GetFileFromPathAsync(outPath);
            var r = await comp.RenderToFileAsync(f, MediaTrimmingPreference.Precise);
            if (r != TranscodeFailureReason.None)
                throw new IOException($"Combining failed: {r}");
        }
        catch { try { File.Delete(outPath); } catch { } throw; }   // no half-made video left for the library to find
    }

    /// <summary>
    /// A one-clip composition of this window's video, used for thumbnails and frames.
    /// </summary>
    async Task<MediaComposition> Composition()
    {
        var file = await StorageFile.GetFileFromPathAsync(_path);
        var comp = new MediaComposition();
        comp.Clips.Add(await MediaClip.CreateFromFileAsync(file));
        return comp;
    }

    /// <summary>
    /// Renders a kept or removed part to "&lt;name&gt; (trimmed).mp4" or "&lt;name&gt; (cut).mp4"
    /// beside the source, replacing an earlier one.
    /// </summary>
    internal static async Task<string> RenderEditAsync(string path, TimeSpan duration, TimeSpan inT, TimeSpan outT, bool keepSelection)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        var comp = new MediaComposition();
        // Keeping: one clip trimmed at both ends. For 60 s of video with a part from 10 to 25 s,
        // 10 s go from the start and 35 s from the end, leaving 15 s.
        if (keepSelection) { var c = await MediaClip.CreateFromFileAsync(file); c.TrimTimeFromStart = inT; c.TrimTimeFromEnd = duration - outT; comp.Clips.Add(c); }
        else
        {
            // Removing: the piece before the part and the piece after it, each only if longer than
            // 100 ms. With the same 10 to 25 s part, the result is 0–10 s then 25–60 s, 45 s in
            // all.
            if (inT > TimeSpan.FromMilliseconds(100))
            { var c = await MediaClip.CreateFromFileAsync(file); c.TrimTimeFromEnd = duration - inT; comp.Clips.Add(c); }
            if (duration - outT > TimeSpan.FromMilliseconds(100))
            { var c = await MediaClip.CreateFromFileAsync(file); c.TrimTimeFromStart = outT; comp.Clips.Add(c); }
        }
        var dir = Path.GetDirectoryName(path)!;
        var outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + (keepSelection ? " (trimmed).mp4" : " (cut).mp4"));
        // Rendered beside it first, so an earlier trim stays whole until this one is made.
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllBytes(temp, []);   // the file the trim saves into must already exist
        try
        {
            var output = await StorageFile.GetFileFromPathAsync(temp);
            var r = await comp.RenderToFileAsync(output, MediaTrimmingPreference.Precise);
            if (r != TranscodeFailureReason.None) throw new IOException("Render failed: " + r);
            // Only a finished render replaces the output; the finally clause then deletes a temp
            // file that is no longer there, which File.Delete allows.
            File.Move(temp, outPath, overwrite: true);
        }
        finally { File.Delete(temp); }
        // An earlier trim's words, title and chapters would show on this one: they go with it.
        foreach (var side in Sidecars) File.Delete(Path.ChangeExtension(outPath, side));
        // Translated captions left by an earlier output of the same name are removed too.
        foreach (var lang in VideoSummaries.CaptionLanguages(outPath)) File.Delete(VideoSummaries.CaptionsPath(outPath, lang));
        return outPath;
    }

    /// <summary>
    /// Gets one frame at time t and size w × h from the composition as a frozen bitmap.
    /// </summary>
    internal static async Task<BitmapSource> Frame(MediaComposition comp, TimeSpan t, int w, int h)
    {
        using var stream = await comp.GetThumbnailAsync(t, w, h, VideoFramePrecision.NearestFrame);
        using var s = stream.AsStreamForRead();
        var ms = new MemoryStream();
        await s.CopyToAsync(ms); ms.Position = 0;
        var img = new System.Windows.Media.Imaging.BitmapImage();
        // OnLoad decodes the whole image during EndInit, and Freeze lets the bitmap be used from
        // other threads.
        img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit(); img.Freeze();
        return img;
    }

    // What the library shows is a picture, not a film strip: the first frame, saved once
    public static async Task SaveThumb(string id, string videoPath)
    {
        var comp = new MediaComposition();
        comp.Clips.Add(await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(videoPath)));
        // Half a second in, or the middle of a video shorter than a second: a 0.6 s video uses 300
        // ms.
        var img = await Frame(comp, TimeSpan.FromMilliseconds(Math.Min(500, comp.Duration.TotalMilliseconds / 2)), 480, 270);
        var png = AppPaths.ThumbPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(png)!);
        File.WriteAllBytes(png, global::Clip.Model.ClipFile.EncodePng(img));
    }

    async Task SaveFrame()
    {
        try
        {
            // Pauses so the frame taken is the one on screen.
            _player.Pause(); _playing = false; _play.Content = "▶ Play";
            var comp = await Composition();
            var file = await StorageFile.GetFileFromPathAsync(_path);
            var props = await file.Properties.GetVideoPropertiesAsync();
            // The frame is taken at the video's full resolution, not the scaled size shown.
            var img = await Frame(comp, _player.Position, (int)props.Width, (int)props.Height);
            // Converted to 32-bit BGRA before becoming the document's Original.
            var bmp = new System.Windows.Media.Imaging.FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            bmp.Freeze();
            var doc = new Clip.Model.ClipDocument { Original = bmp };
            doc.Meta.App = "Video frame";
            doc.Meta.WindowTitle = Path.GetFileName(_path) + " @ " + Fmt(_player.Position);
            _openImage(doc);
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    /// <summary>GIF of a part. Per frame: the composition renders one frame, so a 5 second
    /// talk at 12 fps is 60 renders.</summary>
    async Task ExportGif(string gifPath)
    {
        // The dialog is told the length that will be exported: the chosen part when there is one,
        // else the whole video.
        var opts = Dialogs.GifOptions(this, (HasMarks ? _out - _in : _duration).TotalSeconds);
        if (opts == null) return;
        IsEnabled = false;
        try
        {
            // Without a chosen part the whole video is exported.
            var (from, to) = HasMarks ? (_in, _out) : (TimeSpan.Zero, _duration);
            var comp = await Composition();
            var file = await StorageFile.GetFileFromPathAsync(_path);
            var props = await file.Properties.GetVideoPropertiesAsync();
            // Scales down to the requested width but never up; a width of zero or less keeps the
            // video's own. A 1920 × 1080 video asked for 640 gets a scale of one third.
            var scale = opts.Width <= 0 ? 1.0 : Math.Min(1, opts.Width / (double)props.Width);
            // Sizes are rounded down to even numbers, at least 2: 640 × 360 in the example above.
            var w = Math.Max(2, (int)(props.Width * scale)) & ~1;
            var h = Math.Max(2, (int)(props.Height * scale)) & ~1;
            var fps = opts.Fps;
            // One frame per 1/fps second, at least one: 5 s at 12 fps gives 60.
            var n = (int)Math.Max(1, (to - from).TotalSeconds * fps);
            using (var gif = new Clip.Recording.GifWriter(gifPath, w, h, opts.Loop))
            {
                for (int i = 0; i < n; i++)
                {
                    _status.Text = $"Encoding GIF… {i + 1}/{n}";
                    var img = await Frame(comp, from + TimeSpan.FromSeconds(i / (double)fps), w, h);
                    var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    var pixels = new byte[w * h * 4];
                    // The copy covers only what the returned bitmap has, in case it is smaller
                    // than w × h; the rest of the buffer stays zero.
                    bgra.CopyPixels(new System.Windows.Int32Rect(0, 0, Math.Min(w, bgra.PixelWidth), Math.Min(h, bgra.PixelHeight)), pixels, w * 4, 0);
                    // Frame delay in whole milliseconds: 12 fps gives 83.
                    gif.AddFrame(pixels, w * 4, 0, 0, 1000 / fps);
                }
            }
            // The status reports the saved path and its size in KB.
            _status.Text = $"GIF saved: {gifPath} ({new FileInfo(gifPath).Length / 1024} KB)";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Moves one edge by a drag in pixels: the edge's time goes to x, the pixel change is added,
    /// and the result goes back to a time. With 500 px of film over 100 s, 1 px is 0.2 s.
    /// </summary>
    void DragEdge(bool start, double dx)
    {
        if (_duration <= TimeSpan.Zero) return;
        var gap = TimeSpan.FromMilliseconds(300);
        if (start)
        {
            _in = TimeOf(XOf(_in) + dx);
            // The edges stay at least 300 ms apart; the start may not pass 0.3 s before the end.
            if (_in > _out - gap) _in = _out - gap;
            if (_in < TimeSpan.Zero) _in = TimeSpan.Zero;
            _player.Position = _in;
        }
        else
        {
            _out = TimeOf(XOf(_out) + dx);
            // Likewise the end stays 300 ms after the start and never passes the end of the video.
            if (_out < _in + gap) _out = _in + gap;
            if (_out > _duration) _out = _duration;
            _player.Position = _out;
        }
        Marks();
    }

    /// <summary>
    /// The 3 px bar is centred on the play position; it is 54 px tall and set 5 px up, so it
    /// reaches 5 px above and below the 44 px strip.
    /// </summary>
    void PlacePlayhead()
    {
        Canvas.SetLeft(_playhead, XOf(_player.Position) - 1.5);
        Canvas.SetTop(_playhead, -5);
    }

    void Marks()
    {
        // Computes HasMarks once and enables Keep and Cut only while it holds.
        var has = HasMarks;
        _keep.IsEnabled = _remove.IsEnabled = has;
        _marks.Children.Clear();
        // The chapters sit under the scrub line.
        if (_duration > TimeSpan.Zero && _seek.ActualWidth > 0)
            foreach (var c in ChapterList ?? global::Clip.Share.Collaboration.LoadChapters(_path) ?? [])
            {
                var tick = new Rectangle { Width = 2, Height = 6, Fill = Theme.Brush("Faint") };
                // Ticks run from 5 px to 5 px short of the slider's ends; a chapter at 30 s of 60
                // s sits halfway across that span.
                Canvas.SetLeft(tick, 5 + (_seek.ActualWidth - 10) * c.T / _duration.TotalSeconds);
                _marks.Children.Add(tick);
            }
        // With no duration there is nothing to place and the status is left alone.
        if (_duration <= TimeSpan.Zero) return;
        // The yellow frame is the chosen part, with a handle on each edge.
        if (_trimming && _strip.ActualWidth > 0)
        {
            // The start handle sits just left of the part and the end handle just right of it, so
            // the yellow frame spans exactly _in to _out.
            var x1 = XOf(_in); var x2 = XOf(_out); var h = _strip.ActualHeight;
            Canvas.SetLeft(_handleIn, x1 - Edge); Canvas.SetTop(_handleIn, 0);
            Canvas.SetLeft(_handleOut, x2); Canvas.SetTop(_handleOut, 0);
            Canvas.SetLeft(_trimFrame, x1); _trimFrame.Width = Math.Max(0, x2 - x1); _trimFrame.Height = h;
            // The dimming covers the film outside the part, from Edge to the start and from the
            // end to Edge + StripWidth.
            Canvas.SetLeft(_dimLeft, Edge); _dimLeft.Width = Math.Max(0, x1 - Edge); _dimLeft.Height = h;
            Canvas.SetLeft(_dimRight, x2); _dimRight.Width = Math.Max(0, Edge + StripWidth - x2); _dimRight.Height = h;
            PlacePlayhead();
        }
        // With a part chosen: its start, end, length and the whole length, as in "0:10 to 0:25 ·
        // 0:15 of 1:00".
        _trimInfo.Text = has
            ? $"{Short(_in)} to {Short(_out)}  ·  {Short(_out - _in)} of {Short(_duration)}"
            : L.T("Drag the yellow edges to choose a part");
        // Without a part the trim hint is shown, but while a transcription message is set it is
        // kept instead, unless trim mode is on.
        if (!has) { if (_trimming || _speech == null) _status.Text = _speech ?? "To trim: click Trim and drag the yellow edges (or press I and O at the play position)."; return; }
        // With a part chosen the status gives its bounds to the tenth of a second and its length
        // in seconds.
        _status.Text = $"Marked part: {Fmt(_in)} – {Fmt(_out)} ({(_out - _in).TotalSeconds:0.0} s). Keep only this, or cut this part out.";
    }
}
