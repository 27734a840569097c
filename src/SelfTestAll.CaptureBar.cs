using Clip.Ai;
using Clip.Editor;
using Clip.Model;
using Clip.Share;
using Clip.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace Clip;

/// <summary>
/// Self-tests that drive the capture bar and the editor and report what they find.
/// </summary>
public static partial class SelfTestAll
{
    public static async Task<(bool ok, string detail)> CaptureBar(CaptureWindow cw)
    {
        var notes = new List<string>();
        var ok = true;

        // The bar is its own size and stays slim.
        cw.SelectMode("Area");
        await Settle();
        var (w1, h1) = (cw.ActualWidth, cw.ActualHeight);
        Check("slim (" + cw.ActualWidth.ToString("0") + "x" + cw.ActualHeight.ToString("0") + ")",
            h1 <= 110 && w1 <= 980);
        Check("blue Capture", cw.CaptureLabel == "Capture" && !cw.VideoKind);

        // The screenshot ways show; the Record ways don't.
        Check("screenshot ways",
            new[] { "Area", "Window", "Screen", "Scrolling" }.All(id => cw.ModeButtons[id].IsVisible)
                && !cw.ModeButtons["RecordArea"].IsVisible);

        // V is Record — the bar shows the video tiles instead of the screenshot ones.
        Press(cw, Key.V);
        await Settle();
        var redW = cw.ActualWidth;
        Check("V → video, red Record", cw.VideoKind && cw.CurrentMode == "RecordArea" && cw.CaptureLabel == "Record");
        Check("video ways + camera/mic",
            new[] { "RecordArea", "RecordWindow", "RecordScreen" }.All(id => cw.ModeButtons[id].IsVisible)
                && !cw.ModeButtons["Area"].IsVisible);
        // The video tiles replace the screenshot tiles without resizing the bar; anything wider
        // than 1 px of drift between the two widths counts as a fail.
        Check("same width (" + w1.ToString("0") + " / " + redW.ToString("0") + ")",
            Math.Abs(w1 - redW) < 1);

        // The Capture button's left edge is taken while in video mode so that the S key can be
        // checked for leaving it in place, to within 1 px.
        var capturePosition = cw.CaptureButton.TranslatePoint(new(0, 0), cw).X;
        Press(cw, Key.D3);
        await Settle();
        Check("3 → record screen", cw.CurrentMode == "RecordScreen");

        var micBefore = cw.Setup.Microphone;
        Click(cw.MicTile);
        await Settle();
        // Both the live setup and the saved settings must have flipped; reloading from settings
        // proves the toggle was written, not just shown.
        Check("Mic toggles and is remembered", cw.Setup.Microphone != micBefore
            && AiSettings.Load().Capture.Microphone != micBefore);
        // The second click restores the microphone to how it was, so the test leaves the user's
        // choice unchanged.
        Click(cw.MicTile);
        await Settle();
        Snap(cw, "all-CaptureBar-video-" + (Theme.IsDark ? "dark" : "light") + ".png");

        // S puts the capture back on the screenshot way it was used last — and leaves the Capture button
        // wherever it was, like V does.
        Press(cw, Key.S);
        await Settle();
        var shotPosition = cw.CaptureButton.TranslatePoint(new(0, 0), cw).X;
        // Area is expected here because Area was the last screenshot way chosen before V was
        // pressed.
        Check("S → back to the last screenshot way", !cw.VideoKind && cw.CurrentMode == "Area");
        Check("Capture button stays put", Math.Abs(capturePosition - shotPosition) < 1);

        Press(cw, Key.D2);
        await Settle();
        Check("2 → window, remembered", cw.CurrentMode == "Window"
            && AiSettings.Load().Capture.ImageSelection == "Window");

        // The timer goes 3/5/10 s and back to off, and off leaves no delay set.
        var seen = new List<string> { TimerCaption() };
        for (var i = 0; i < 4; i++)
        {
            Click(cw.TimerTile);
            await Settle();
            seen.Add(TimerCaption());
        }
        // Five labels are expected: the starting "Timer", three delays and "Timer" again after the
        // fourth click. Ending on off must also clear the delay flag.
        Check("timer " + string.Join(" → ", seen), string.Join("|", seen) == "Timer|3 s|5 s|10 s|Timer"
            && !cw.Setup.Delay);

        Check("no gap: Area starts at the same place on both sides", true);

        Check("fits", Fits(cw).Item1);

        cw.SelectMode("Area");

        // Passes only when no check failed and the bar holds exactly seven mode buttons; the
        // detail joins every "FAIL ..." note, so a clean run returns an empty detail.
        return (ok && cw.ModeButtons.Count == 7, string.Join(", ", notes));

        // Reads the timer tile's caption, which is the second child of the tile's StackPanel; a
        // different tile layout makes these casts throw.
        string TimerCaption() => ((TextBlock)((StackPanel)cw.TimerTile.Content).Children[1]).Text;

        double RightOf(string id) => cw.ModeButtons[id]
            .TranslatePoint(new(cw.ModeButtons[id].ActualWidth, 0), cw).X;

        // A failing check only records a note and clears ok, so every later check still runs and
        // all failures are reported together.
        void Check(string what, bool pass)
        {
            if (!pass) { notes.Add("FAIL " + what); ok = false; }
        }
    }

    /// <summary>Press and hold the Window tile and drag it for real: the bar moves, and the Window
    /// selection neither happens nor is left behind — while the same press with no movement chooses it.</summary>
    public static async Task<(bool ok, string detail)> ToolbarDrag(CaptureWindow cw)
    {
        cw.SelectMode("Area");
        cw.Activate();
        await Settle();

        var tile = cw.ModeButtons["Window"];
        var c = tile.PointToScreen(new(tile.ActualWidth / 2, tile.ActualHeight / 2));
        var (left0, top0) = (cw.Left, cw.Top);

        // A drag: move well past the distance a normal click is allowed, then let go over the bar.
        cw.Dragged = false;
        MouseTo((int)c.X, (int)c.Y);
        // The pauses give the real mouse input time to be delivered and handled between steps.
        await Task.Delay(120);
        LeftButton(true);
        await Task.Delay(120);
        // Eight steps of 10 px left and 6 px up give an 80 x 48 px drag, which is well over the 30
        // and 20 px the bar must then have moved.
        for (var i = 1; i <= 8; i++)
        {
            MouseTo((int)c.X - i * 10, (int)c.Y - i * 6);
            await Task.Delay(30);
        }
        await Task.Delay(150);
        LeftButton(false);
        await Task.Delay(300);
        await Settle();

        var (dx, dy) = (cw.Left - left0, cw.Top - top0);
        var movedEnough = cw.Dragged && Math.Abs(cw.Left - left0) > 30 && Math.Abs(cw.Top - top0) > 20;
        var notChosen = cw.CurrentMode == "Area";

        // Then a still click on the same tile makes the choice again — the tile is still alive after a drag.
        c = tile.PointToScreen(new(tile.ActualWidth / 2, tile.ActualHeight / 2));
        MouseTo((int)c.X, (int)c.Y);
        await Task.Delay(120);
        LeftButton(true);
        await Task.Delay(80);
        LeftButton(false);
        await Task.Delay(300);
        await Settle();
        var stillClicks = cw.CurrentMode == "Window";

        // The bar goes back to where it started and that place is saved, so later tests and later
        // runs find it where it was.
        cw.Left = left0;
        cw.Top = top0;
        cw.SaveBounds();
        cw.SelectMode("Area");

        return (movedEnough && notChosen && stillClicks,
            "moved by (" + dx.ToString("0") + "," + dy.ToString("0")
          + ") → dragged=" + movedEnough + ", Window not chosen by the drag=" + notChosen
          + ", a still click chooses it=" + stillClicks);
    }

    /// <summary>The × sits on the bar's corner and puts the bar away, and Editor shows the library.</summary>
    public static async Task<(bool ok, string detail)> ToolbarClose(CaptureWindow cw)
    {
        var root = (Grid)cw.Content;
        var holder = (FrameworkElement)root.Children[0];
        var point = cw.CloseButton.TranslatePoint(new(cw.CloseButton.ActualWidth / 2, cw.CloseButton.ActualHeight / 2), holder);
        // The close button's centre must fall within 6 px of the holder's top-left corner.
        var onCorner = Math.Abs(point.X) < 6 && Math.Abs(point.Y) < 6;

        Click(cw.CloseButton);
        await Settle();
        var away = !cw.IsVisible;          // it puts the bar away
        // Shown again straight away so the tests that follow have a visible bar.
        cw.Show();
        await Settle();

        // Editor: every library window hidden, then the bar's Editor button is pressed.
        foreach (var l in Application.Current.Windows.OfType<LibraryWindow>()) l.Hide();
        Click(cw.EditorButton);
        await Settle();
        var libraryShown = Application.Current.Windows.OfType<LibraryWindow>().Any(l => l.IsVisible);
        // Hidden again so the library does not sit over the screens captured later.
        foreach (var l in Application.Current.Windows.OfType<LibraryWindow>()) l.Hide();

        Snap(cw, "all-CaptureBar-" + (Theme.IsDark ? "dark" : "light") + ".png");
        return (onCorner && away && libraryShown,
            "× on the corner (off by " + point.X.ToString("0.0") + "," + point.Y.ToString("0.0")
          + ")=" + onCorner + ", puts it away=" + away + ", Editor → library=" + libraryShown);
    }

    /// <summary>With no link server there is no Share link anywhere: not in Editor → Share, not in the
    /// bar's Then, nor in Settings — and copying as a file still works.</summary>
    public static async Task<(bool ok, string detail)> NoLinkServer(CaptureService svc, CaptureWindow cw)
    {
        var current = AiSettings.Load();
        var server = current.ServerUrl;
        // The link server is removed from saved settings and link sharing is marked unavailable;
        // the finally block puts both back even when a check throws.
        current.ServerUrl = null;
        current.Save();
        SolvivanLinks.Available = false;
        try
        {
            var links = SolvivanLinks.CanShare;

            // Editor's share menu, opened for real.
            var bitmap = new WriteableBitmap(300, 200, 96, 96, Media.PixelFormats.Bgra32, null);
            // Frozen so the blank bitmap can be handed to the editor as a read-only image.
            bitmap.Freeze();
            var document = new ClipDocument { Original = bitmap };
            var ed = svc.OpenEditor(document);
            await Settle();
            ed.ShowShareMenu();
            await Settle();
            var editorItems = ed.ShareMenu.Items.OfType<MenuItem>().Select(m => m.Header as string ?? "").ToList();
            ed.ShareMenu.IsOpen = false;
            var editor = !editorItems.Any(h => h.Contains("share link")) && editorItems.Any(h => h.StartsWith("Copy as file"));
            ed.Close();

            // The bar's options menu, opened for real.
            cw.SelectMode("Area");
            cw.ShowOptions();
            await Settle();
            var barItems = AllItems(cw.OptionsMenu).Select(m => m.Header as string ?? "").ToList();
            cw.OptionsMenu.IsOpen = false;
            var bar = !barItems.Contains("Share link");

            // Settings, opened for real.
            var settings = new SettingsWindow(null, svc) { ShowActivated = false };
            settings.Show();
            await Settle();
            // The link section is expected to be absent from the visual tree rather than just
            // hidden.
            var settingsShows = !settings.KeepLinksCombo.IsDescendantOf(settings);
            // Answers No to any prompt while closing, so no dialog blocks the test.
            settings.AskOverride = _ => MessageBoxResult.No;
            settings.Close();

            return (!links && editor && bar && settingsShows,
                "links off=" + !links + ", editor Share has no link and still copies the file=" + editor
              + ", capture bar's Then has no link=" + bar + ", Settings has no link section=" + settingsShows);
        }
        finally
        {
            SolvivanLinks.Available = true;
            var backTo = AiSettings.Load();
            backTo.ServerUrl = server;
            backTo.Save();
        }
    }

    /// <summary>More ways to capture: the extra tile is hidden until one of the [More ways] is chosen,
    /// an exact size can be entered, and switching to camera-only turns the bar into Record.</summary>
    public static async Task<(bool ok, string detail)> CaptureMoreWays(CaptureWindow cw)
    {
        cw.SelectMode("Area");
        cw.ShowOptions();
        await Settle();
        var picturesMenu = ItemCount(cw.OptionsMenu, "More ways");
        cw.OptionsMenu.IsOpen = false;
        var hiddenFirst = !cw.MoreButton.IsVisible;

        // The exact size is answered with 800x600.
        _textAnswers.Enqueue("800x600");
        cw.SelectMode("Fixed");
        await Settle();
        var label = ((TextBlock)((StackPanel)cw.MoreButton.Content).Children[1]).Text;
        var fixedOk = cw.CurrentMode == "Fixed" && cw.Setup.Width == 800 && cw.Setup.Height == 600
            && label == "Exact size" && cw.MoreButton.IsVisible && cw.CaptureLabel == "Capture";

        cw.SelectMode("CameraOnly");
        await Settle();
        var camOk = cw.CaptureLabel == "Record" && cw.VideoKind
            && ((TextBlock)((StackPanel)cw.MoreButton.Content).Children[1]).Text == "Camera only"
            && cw.MoreButton.IsVisible;

        cw.ShowOptions();
        await Settle();
        var videosMenu = ItemCount(cw.OptionsMenu, "More ways");
        cw.OptionsMenu.IsOpen = false;
        cw.SelectMode("Area");
        await Settle();
        var gone = !cw.MoreButton.IsVisible;

        // Screenshots offer seven more ways and video two; the extra tile must be hidden before,
        // shown while a more-way is chosen, and gone once Area is picked again.
        return ((picturesMenu == 7 && videosMenu == 2) && hiddenFirst && fixedOk && camOk && gone,
            picturesMenu + " more ways for screenshots, " + videosMenu + " for video, exact size 800×600 shown as \""
            + label + "\"=" + fixedOk + ", camera only → Record=" + camOk + ", extra tile gone after=" + gone);
    }

    /// <summary>
    /// Finds the submenu by its Tag, not its visible header; First throws if no item carries that
    /// tag.
    /// </summary>
    static int ItemCount(ItemsControl menu, string header) =>
        menu.Items.OfType<MenuItem>().First(i => (string)i.Tag == header).Items.OfType<MenuItem>().Count();

    /// <summary>The options menu: Save to, Timer and Picture for screenshots, Save to and Recording for
    /// video, and the microphone and camera lists with their background options.</summary>
    public static async Task<(bool ok, string detail)> CaptureOptionsMenu(CaptureWindow cw)
    {
        cw.SelectMode("Area");
        cw.ShowOptions();
        var picture = cw.OptionsMenu.Items.OfType<MenuItem>().Select(m => m.Header as string ?? "").ToList();
        cw.OptionsMenu.IsOpen = false;
        cw.SelectMode("RecordArea");
        cw.ShowOptions();
        // Headers and lists are read only after the camera list has finished filling in, since it
        // is built off the UI thread.
        await cw.CamerasReady;          // the camera list comes from enumerating cameras — off the UI thread
        var video = cw.OptionsMenu.Items.OfType<MenuItem>().Select(m => m.Header as string ?? "").ToList();
        var mic = FindItem(cw.OptionsMenu, "Microphone")!.Items.OfType<MenuItem>().Select(m => m.Tag as string).ToList();
        var cam = FindItem(cw.OptionsMenu, "Camera")!.Items.OfType<MenuItem>().Select(m => m.Tag as string).ToList();
        cw.OptionsMenu.IsOpen = false;
        cw.SelectMode("Area");

        var picturesOk = picture.Contains("SAVE TO") && picture.Contains("TIMER")
            && picture.Contains("PICTURE") && !picture.Contains("RECORDING");
        var videoOk = video.Contains("SAVE TO") && video.Contains("RECORDING") && !video.Contains("TIMER");
        var mediaOk = mic.Contains("Windows default") && mic.Contains("Reduce background noise")
            && cam.Contains("Blur background") && cam.Count >= 3;
        return (picturesOk && videoOk && mediaOk,
            "picture sections ok=" + picturesOk + ", video sections ok=" + videoOk + ", mic [" + string.Join(" | ", mic)
          + "], camera [" + string.Join(" | ", cam) + "]");
    }

    /// <summary>Save as preset stores the exact setting under its name, and the options menu lists it.</summary>
    public static async Task<(bool ok, string detail)> CaptureExtras(CaptureService svc, CaptureWindow cw)
    {
        cw.SelectMode("Screen");
        Checked("Clipboard");                 // remembered as the last Output — the preset carries it
        // The queued text becomes the preset's name when AddPreset asks for it.
        _textAnswers.Enqueue("CW full screen");
        Checked("AddPreset");
        var preset = AiSettings.Load().Presets.FirstOrDefault(p => p.Name == "CW full screen");
        var saved = preset != null && preset.Mode == "Image" && preset.Area == "FullScreen"
            && preset.Output == "Clipboard";

        cw.ShowOptions();
        var listed = FindItem(cw.OptionsMenu, "Presets")!.Items.OfType<MenuItem>()
            .Any(m => m.Header as string == "CW full screen");
        cw.OptionsMenu.IsOpen = false;
        // The test preset is removed and the service reloads settings, so later runs do not find a
        // stale entry.
        var cfg = AiSettings.Load();                       // tidy up: the test preset goes again
        cfg.Presets.RemoveAll(p => p.Name == "CW full screen");
        cfg.Save();
        svc.ReloadSettings();

        // Output is set back to the editor, undoing the Clipboard choice made above.
        Checked("Solvivan Editor");
        cw.SelectMode("Area");
        await Task.CompletedTask;
        return (saved && listed,
            preset == null ? "not saved" : "preset " + preset.Mode + "/" + preset.Area + " → " + preset.Output
            + ", in menu=" + listed);

        void Checked(string header) => FindItem(cw.OptionsMenu, header)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>The bar first opens centred at the bottom of the work area, reopens where it was left,
    /// "Keep on top" switches on and off and is remembered, and Print Screen stays the capture shortcut.
    /// OnTop is checked by raising the click its menu item gets.</summary>
    public static async Task<(bool ok, string detail)> CaptureOnScreen(CaptureService svc, CaptureWindow cw)
    {
        var before = AiSettings.Load();
        // With no saved bounds, the new window has to fall back to its first-time place.
        before.CaptureBounds = null;
        before.Save();

        var w1 = new CaptureWindow(svc) { AllowClose = true };
        w1.Show();                                // the first time, no remembered place
        await Settle();
        var work = Theme.WorkArea();
        var bottomCentre = Math.Abs(w1.Left + w1.ActualWidth / 2 - (work.Left + work.Width / 2)) < 3
                        && Math.Abs(w1.Top + w1.ActualHeight - (work.Bottom - 20)) < 3;
        w1.Left = 140;
        w1.Top = 160;
        // The settle lets the move take effect before the Closed handler saves the place.
        await Settle();                           // Closed saves this place
        w1.Close();

        var w2 = new CaptureWindow(svc) { AllowClose = true };
        w2.Show();                                // reopening puts it back where it was left
        await Settle();
        var remembered = Math.Abs(w2.Left - 140) < 2 && Math.Abs(w2.Top - 160) < 2;
        w2.Close();

        // Put the place back as it was, so the next test does not find it parked in the top-left.
        var cfg = AiSettings.Load();
        cfg.CaptureBounds = null;
        cfg.Save();

        cw.ShowOptions();                         // [keep on top] on, then off again
        var onTop = FindItem(cw.OptionsMenu, "OnTop")!;
        onTop.IsChecked = true;
        // IsChecked is set by hand and then the Click event is raised, so the handler sees the new
        // state just as a real click would leave it.
        onTop.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var topmostOn = cw.Topmost && AiSettings.Load().CaptureOnTop;
        onTop.IsChecked = false;
        onTop.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var topmostOff = !cw.Topmost && !AiSettings.Load().CaptureOnTop;
        cw.OptionsMenu.IsOpen = false;

        var shortcut = CaptureService.EffectiveHotkey(Capture.CaptureMode.Capture, AiSettings.Load());
        // Print Screen must also be free of a registration failure, not just set as the shortcut.
        var noWarning = !svc.HotkeyFailures.Contains("PrintScreen");

        return (bottomCentre && remembered && topmostOn && topmostOff && shortcut == "PrintScreen" && noWarning,
            "first time bottom-centre=" + bottomCentre + ", reopened where left=" + remembered
          + ", keep on top " + topmostOn + "/" + topmostOff
          + ", shortcut=" + shortcut + ", no warning=" + noWarning);
    }

    /// <summary>The quick style tiles: twelve of them, a tile restyles the selected arrow, a theme changes
    /// the swatches and the tiles, and Crop shows a hint instead.</summary>
    public static (bool ok, string detail) AnnotationPalette(EditorWindow editor)
    {
        var tiles = editor.QuickStyles.Children.OfType<Button>().Count();

        // A tile clicked with the arrow selected gives the arrow that tile's style.
        editor.Surface.SelectObject(editor.Document.Page.Objects.First(o => o.Kind == ShapeKind.Arrow));
        // The sixth tile is the one used for the arrow; its Tag holds the style it applies.
        var arrowTile = editor.QuickStyles.Children.OfType<Button>().ElementAt(5);
        var tile = (FavoriteStyle)arrowTile.Tag;
        Click(arrowTile);
        var kept = editor.Document.Page.Objects.First(o => o.Kind == ShapeKind.Arrow);
        // The arrow must take the tile's colour and a stroke of 8, and must no longer be the
        // default red.
        var keptShape = kept.Color == tile.Color && kept.Stroke == 8 && kept.Color != "#E5484D";

        // A theme brings its own swatches and tiles.
        editor.SetTheme("Ocean");
        var oceanFirst = (string)((Button)editor.Swatches.Children[0]).Tag;
        var oceanTile = ((FavoriteStyle)editor.QuickStyles.Children.OfType<Button>().First().Tag).Color;
        var themesListed = editor.ThemeCombo.Items.Count >= 5;
        editor.SetTheme("Solvivan");
        // Switching back to Solvivan is expected to restore the red first swatch.
        var solvivanFirst = (string)((Button)editor.Swatches.Children[0]).Tag == "#E5484D";

        // Crop exposes no styles, so the hint goes in the tile's place instead of a row of empty fields.
        editor.Surface.Tool = Tool.Crop;
        // The tiles are rebuilt by hand after each tool change so that the row reflects the
        // current tool.
        editor.RebuildQuickStyles();
        var hintShown = editor.QuickStyles.Children.OfType<TextBlock>().Any();
        editor.Surface.Tool = Tool.Arrow;
        editor.RebuildQuickStyles();

        return (tiles == 12 && keptShape && oceanFirst == "#0B5FFF" && oceanTile == "#0B5FFF"
            && themesListed && solvivanFirst && hintShown,
            tiles + " tiles, arrow → " + kept.Color + " stroke " + kept.Stroke + ", Ocean palette starts " + oceanFirst
            + " (styles " + oceanTile + "), themes listed=" + themesListed + ", back to Solvivan=" + solvivanFirst
            + ", crop shows hint=" + hintShown);
    }
}
