// Modes, Refresh, Options, "more modes", size, presets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Diagnostics;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using Clip.Ai;
using Clip.Recording;
using Clip.Share;
using Clip.Ui;
using CaptureMode = Clip.Capture.CaptureMode;
using MsBox = System.Windows.MessageBox;
using WpfControls = System.Windows.Controls;

namespace Clip;

public sealed partial class CaptureWindow
{
    /// <summary>
    /// Apply writes the tab and the selection that make up a mode into a setup. For every entry,
    /// ModeOf of the setup Apply produces gives back the entry's own Id, which is how Refresh finds
    /// the current mode again.
    /// </summary>
    public sealed record Mode(string Id, string Label, string Icon, string Tip, bool Video,
        Action<CaptureSetup> Apply);

    /// <summary>
    /// The order of the main row matters. The digit keys take these entries left to right, per
    /// kind. Refresh puts the More button straight after Scrolling and after RecordScreen.
    /// </summary>
    public static readonly Mode[] Modes =
    {
        new("Area", "Area", "area", "Drag an area, or click a window or a button", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Region"; }),
        new("Window", "Window", "window", "Click a window", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Window"; }),
        new("Screen", "Screen", "screen", "The whole screen", false,
            s => { s.Tab = "Image"; s.ImageSelection = "FullScreen"; }),
        // Text (OCR) sits in the More list, with the other less needed ones.
        new("Scrolling", "Scroll", "scroll", "A long page: Solvivan scrolls and stitches it", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Scrolling"; }),
        new("RecordArea", "Area", "area", "Record a video of an area", true,
            s => { s.Tab = "Video"; s.VideoSelection = "Region"; }),
        new("RecordWindow", "Window", "window", "Record a video of a window. Click the one you want", true,
            s => { s.Tab = "Video"; s.VideoSelection = "Window"; }),
        // Camera only and Record last area sit in the More list. Record itself is the Enter
        // key, the same key that takes a screenshot.
        new("RecordScreen", "Screen", "screen", "Record a video of the whole screen", true,
            s => { s.Tab = "Video"; s.VideoSelection = "FullScreen"; })
    };

    /// <summary>
    /// Picture entries come before video entries. ShowMoreModes relies on that to draw one
    /// separator between the two groups. Ids must differ from those in Modes, because Find returns
    /// the first match.
    /// </summary>
    public static readonly Mode[] MoreModes =
    {
        new("AllInOne", "All-in-One", "capture", "Pick an area, then choose picture, video or GIF",
            false, s => s.Tab = "AllInOne"),
        new("Fixed", "Exact size", "fixed", "A frame of an exact size (e.g. 1280×720)", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Fixed"; }),
        new("Multiple", "Multiple areas", "multi", "Several areas in one picture", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Multiple"; }),
        new("LastArea", "Last area", "history", "The same area as last time", false,
            s => { s.Tab = "Image"; s.ImageSelection = "LastArea"; }),
        new("Text", "Grab text", "textgrab", "Copy the text in an area", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Text"; }),
        new("Steps", "Steps", "steps", "Every click becomes a numbered step", false,
            s => { s.Tab = "Image"; s.ImageSelection = "Steps"; }),
        new("TimeLapse", "Time-lapse", "timer", "The same area every few seconds", false,
            s => { s.Tab = "Image"; s.ImageSelection = "TimeLapse"; }),
        new("RecordLast", "Record last area", "recarea", "Record the same area as last time", true,
            s => { s.Tab = "Video"; s.VideoSelection = "LastArea"; }),
        // The device's camera: nothing of the screen on it, just the camera and the voice.
        new("CameraOnly", "Camera only", "camera", "Record just your camera and voice", true,
            s => { s.Tab = "Video"; s.VideoSelection = "CameraOnly"; })
    };

    /// <summary>
    /// The Id is stored in CaptureSetup.OpenIn and the Label is shown translated. AddPreset looks
    /// up the current OpenIn here with First.
    /// </summary>
    public static readonly (string Id, string Label)[] OpenInChoices =
    {
        ("Editor", "Solvivan Editor"),
        ("Library", "Library only"),
        ("Clipboard", "Clipboard"),
        ("File", "Folder")
    };

    /// <summary>
    /// The Id is stored in CaptureSetup.Share. For a video, ShowOptions keeps only None, Link,
    /// Cloud and CopyFile, and it drops Link when SolvivanLinks.CanShare is false.
    /// </summary>
    public static readonly (string Id, string Label)[] ShareChoices =
    {
        ("None", "Don't share"),
        ("Link", "Share link"),
        ("Email", "Email"),
        ("Cloud", "Cloud folder"),
        ("Slack", "Slack"),
        ("CopyFile", "Copy as file")
    };

    /// <summary>
    /// The Id is stored in CaptureSetup.Effect. ToPreset turns it into separate flags, so
    /// BorderShadow sets both Border and Shadow.
    /// </summary>
    public static readonly (string Id, string Label)[] EffectChoices =
    {
        ("None", "None"),
        ("Border", "Border"),
        ("Shadow", "Shadow"),
        ("BorderShadow", "Border + shadow"),
        ("Torn", "Torn edge"),
        ("Rounded", "Rounded corners")
    };

    /// <summary>
    /// This maps a setup back to a mode Id. Any tab other than AllInOne or Video is read as a
    /// picture. An unknown selection falls back to an area, so Tab "Video" with VideoSelection
    /// "Region" gives RecordArea.
    /// </summary>
    public static string ModeOf(CaptureSetup s)
    {
        return s.Tab switch
        {
            "AllInOne" => "AllInOne",
            "Video" => s.VideoSelection switch
            {
                "FullScreen" => "RecordScreen",
                "Window" => "RecordWindow",
                "LastArea" => "RecordLast",
                "CameraOnly" => "CameraOnly",
                _ => "RecordArea"
            },
            _ => s.ImageSelection switch
            {
                "Window" => "Window",
                "FullScreen" => "Screen",
                "Scrolling" => "Scrolling",
                "TimeLapse" => "TimeLapse",
                "Fixed" => "Fixed",
                "Steps" => "Steps",
                "Multiple" => "Multiple",
                "LastArea" => "LastArea",
                "Text" => "Text",
                _ => "Area"
            }
        };
    }

    /// <summary>
    /// Modes is searched before MoreModes. First throws InvalidOperationException when no Id
    /// matches.
    /// </summary>
    private static Mode Find(string id) =>
        Modes.Concat(MoreModes).First(m => m.Id == id);

    // The last of each picked in the main row: screenshots and videos change the one button.
    private string? _lastPic, _lastVid;

    /// <summary>
    /// The current mode is not stored anywhere. It is worked out from _setup each time it is read.
    /// </summary>
    internal string CurrentMode => ModeOf(_setup);

    /// <summary>
    /// This is the task of the latest FillCameras call. It stays null until the Options menu has
    /// been opened in a video or All-in-One mode.
    /// </summary>
    internal Task? CamerasReady { get; private set; }

    /// <summary>Every tile, the More button and the capture button, as the current mode says.</summary>
    private void Refresh()
    {
        var mode = Find(CurrentMode);
        // Only main-row modes are remembered. That way SelectKind always returns to a tile of the
        // main row, never to a More entry.
        if (Modes.Any(m => m.Id == mode.Id))
        {
            if (mode.Video) _lastVid = mode.Id;
            else _lastPic = mode.Id;
        }
        foreach (var (id, button) in ModeButtons)
            Highlight(button, id == mode.Id);
        // Hidden, unlike Collapsed, keeps the hidden row's space in the layout.
        _pics.Visibility = mode.Video ? Visibility.Hidden : Visibility.Visible;
        _vids.Visibility = mode.Video ? Visibility.Visible : Visibility.Hidden;
        DressKind(ScreenshotButton, !mode.Video);
        DressKind(VideoButton, mode.Video);
        Highlight(CameraTile, _setup.Camera);
        Highlight(TimerTile, _setup.Delay);
        // A video waits for nothing: the timer is for pictures only.
        TimerTile.Visibility = mode.Video ? Visibility.Collapsed : Visibility.Visible;
        ((TextBlock)((StackPanel)TimerTile.Content).Children[1]).Text =
            _setup.Delay ? $"{_setup.DelaySeconds} s" : L.T("Timer");
        Highlight(MicTile, _setup.Microphone);

        // A mode from the More list shows on the More button itself, next to its own row.
        var more = MoreModes.Any(m => m.Id == mode.Id);
        // The More button's face is a StackPanel with the icon at index 0 and the label at index
        // 1. A new icon element replaces the old one on each refresh.
        var face = (StackPanel)MoreButton.Content;
        var icon = Icons.Make(more ? mode.Icon : "dots", 16, 1.6);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        face.Children.RemoveAt(0);
        face.Children.Insert(0, icon);
        ((TextBlock)face.Children[1]).Text = L.T(more ? mode.Label : "More");
        Highlight(MoreButton, more);
        (MoreButton.Parent as Panel)?.Children.Remove(MoreButton);
        // An element can have only one parent, so the More button is first removed from whichever
        // row holds it. It then goes straight after RecordScreen or Scrolling in the row now
        // shown.
        var row = mode.Video ? _vids : _pics;
        row.Children.Insert(row.Children.IndexOf(ModeButtons[mode.Video ? "RecordScreen" : "Scrolling"]) + 1, MoreButton);
        // The More button shows in the row only while a More mode is current, and then it carries
        // that mode's icon and label.
        MoreButton.Visibility = more ? Visibility.Visible : Visibility.Collapsed;

        _captureText.Text = L.T(mode.Video ? "Record" : "Capture");
        _recDot.Visibility = mode.Video ? Visibility.Visible : Visibility.Collapsed;
        // A new brush is made on each refresh, with one colour for recording and another for
        // pictures.
        _captureFace.Background = new SolidColorBrush(mode.Video
            ? Color.FromRgb(229, 72, 77)
            : Color.FromRgb(0, 113, 227));
        // The tooltip is rebuilt last, after the mode has been settled.
        UpdateTip();
    }

    internal void SelectKind(bool video)
    {
        // When the kind really changes, the last main-row mode of that kind is restored.
        if (VideoKind == video) return;
        SelectMode(video ? _lastVid : _lastPic);
    }

    private void UpdateTip()
    {
        // The Capture hotkey is read from fresh settings on each call.
        var hotkey = CaptureService.EffectiveHotkey(CaptureMode.Capture, AiSettings.Load());
        var label = CaptureService.ShortcutLabel(hotkey);
        // The global-shortcut line is added only when a hotkey is set and the service did not
        // record a failure to register it.
        var works = hotkey.Length > 0 && !_service.HotkeyFailures.Contains(hotkey);
        _capture.ToolTip = L.T(Find(CurrentMode).Tip) + " (Enter)"
            + (works ? "\n" + string.Format(L.T("{0}: the same from anywhere"), label) : "");
    }

    internal void SelectMode(string id)
    {
        // Fixed first asks for a size. A cancel or an invalid size leaves the current mode as it
        // was.
        if (id == "Fixed" && !AskSize()) return;
        // The order matters: Apply changes the setup, Save stores it, and Refresh redraws from it.
        Find(id).Apply(_setup);
        Save();
        Refresh();
    }

    /// <summary>Asks for the exact size; false when it was cancelled or not a size.</summary>
    private bool AskSize()
    {
        // When Prompt.TextHook is set, it replaces the dialog and receives only the short prompt
        // text. The dialog is prefilled with the current size.
        var text = Prompt.TextHook != null
            ? Prompt.TextHook("Width x height")
            : Dialogs.Prompt(this, "Exact size", "Width x height in pixels (e.g. 1280x720):",
                $"{_setup.Width}x{_setup.Height}");
        if (text == null) return false;
        // The text is lowercased, × becomes x and spaces are removed, so "1280 × 720" becomes
        // "1280x720" and splits into "1280" and "720". Text such as "1280x720x3" gives three parts
        // and is rejected.
        var parts = text.ToLowerInvariant().Replace("×", "x").Replace(" ", "").Split('x');
        // Each side must be a whole number of at least 8. A size of 4x600 is refused.
        if (parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height)
            && width >= 8 && height >= 8)
        {
            _setup.Width = width;
            _setup.Height = height;
            return true;
        }
        // A bad size shows a toast and returns false, so nothing in the setup changes.
        Toast.Show("Type a size like 1280x720.", 3000);
        return false;
    }

    private void ShowMoreModes()
    {
        var menu = new ContextMenu { PlacementTarget = MoreButton, Placement = PlacementMode.Top };
        // MoreMenu holds the menu so other code can reach the open list.
        MoreMenu = menu;
        // A line between the pictures and the videos.
        bool? lastVideo = null;
        foreach (var x in MoreModes)
        {
            // lastVideo starts out null, so no separator leads the list. With MoreModes in its
            // current order, one separator falls before RecordLast.
            if (lastVideo == false && x.Video) menu.Items.Add(new Separator());
            lastVideo = x.Video;
            var item = new MenuItem
            {
                Header = L.T(x.Label) + (x.Id == "Fixed" ? $"  ({_setup.Width}×{_setup.Height})" : ""),
                IsCheckable = true, IsChecked = CurrentMode == x.Id, ToolTip = L.T(x.Tip), Tag = x.Id
            };
            item.Click += (_, _) => SelectMode(x.Id);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// A disabled, upper-case item serves as a section title in the Options menu.
    /// </summary>
    private static MenuItem Header(string text) => new()
    {
        Header = L.T(text).ToUpperInvariant(),
        IsEnabled = false,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold
    };

    private MenuItem Choice(string text, bool on, Action pick)
    {
        // Tag holds the untranslated text, while the header shows the translation.
        var item = new MenuItem { Header = L.T(text), IsCheckable = true, IsChecked = on, Tag = text };
        item.Click += (_, _) =>
        {
            // Every choice runs its change, then saves and refreshes. A choice in any menu is
            // therefore stored at once and shows on the bar.
            pick();
            Save();
            Refresh();
        };
        return item;
    }

    /// <summary>
    /// The header shows the current value after the label, for example "Effect:  Shadow". Tag keeps
    /// the untranslated label.
    /// </summary>
    private static MenuItem Sub(string text, string current) => new()
    {
        Header = L.T(text) + ":  " + L.T(current),
        Tag = text
    };

    private static void SetPref(Action<AiSettings> change)
    {
        // Settings are read fresh, changed and written back on each call. Two calls in a row
        // therefore each start from what the other last wrote.
        var prefs = AiSettings.Load();
        change(prefs);
        prefs.Save();
    }

    /// <summary>
    /// The stored setup is a Copy() of _setup, not the object itself.
    /// </summary>
    private void Save() => SetPref(st => st.Capture = _setup.Copy());

    /// <summary>
    /// The Options menu: more modes, where the capture goes, timer and picture options,
    /// recording options, presets and the bar's own preferences.
    /// </summary>
    internal void ShowOptions()
    {
        // The menu's lambdas capture s. They change the setup object that is current when the menu
        // opens.
        var s = _setup;
        var m = Find(CurrentMode);
        var video = m.Video;
        var allInOne = m.Id == "AllInOne";
        var stills = !video;
        var prefs = AiSettings.Load();
        var menu = new ContextMenu { PlacementTarget = OptionsButton, Placement = PlacementMode.Top };
        // Both properties point at this menu, so code that reads MoreMenu also reaches the Options
        // menu.
        OptionsMenu = menu;
        MoreMenu = menu;

        // The modes the big row does not have sit under "More ways": where you pick what kind
        // of capture this is, so the place to reach from the options, not one more item lower.
        var ways = Sub("More ways", MoreModes.FirstOrDefault(x => x.Id == m.Id)?.Label ?? "");
        ways.Tag = "More ways";
        // The list follows the kind of the current mode. Pictures and All-in-One list the seven
        // picture entries, All-in-One included. Videos list Record last area and Camera only.
        foreach (var x in MoreModes.Where(x => (x.Video == video && (video || x.Id != "AllInOne")) || (!video && x.Id == "AllInOne")))
        {
            var modeItem = new MenuItem
            {
                Header = L.T(x.Label) + (x.Id == "Fixed" ? $"  ({_setup.Width}×{_setup.Height})" : ""),
                IsCheckable = true, IsChecked = m.Id == x.Id, ToolTip = L.T(x.Tip), Tag = x.Id
            };
            modeItem.Click += (_, _) => SelectMode(x.Id);
            ways.Items.Add(modeItem);
        }
        menu.Items.Add(ways);
        menu.Items.Add(new Separator());

        // Where the capture goes when you finish.
        menu.Items.Add(Header("Save to"));
        foreach (var (id, label) in OpenInChoices)
            menu.Items.Add(Choice(label, s.OpenIn == id, () => s.OpenIn = id));

        // A video has no picture of its own to mail off: it takes a link worth a message, or a
        // folder.
        var shares = video ? ShareChoices.Where(c => c.Id is "None" or "Link" or "Cloud" or "CopyFile")
            : ShareChoices;
        // A share link is only offered where links can be shared.
        var ready = shares.Where(c => c.Id != "Link" || SolvivanLinks.CanShare).ToArray();
        // Reading Label from a missing match gives null, so a share not on offer shows as "Don't
        // share".
        var shareThen = Sub("Then", ready.FirstOrDefault(c => c.Id == s.Share).Label
            ?? "Don't share");
        foreach (var (id, label) in ready)
                shareThen.Items.Add(Choice(label, s.Share == id, () => s.Share = id));
        menu.Items.Add(shareThen);
        if (stills)
        {
            menu.Items.Add(new Separator());

            // Pictures only.
            menu.Items.Add(Header("Timer"));
            // 0 stands for no timer. Picking it clears Delay but keeps DelaySeconds as it was.
            int[] delays = { 0, 3, 5, 10 };
            foreach (var d in delays)
                menu.Items.Add(Choice(d == 0 ? "No timer" : $"{d} seconds",
                    d == 0 ? !s.Delay : s.Delay && s.DelaySeconds == d,
                    () => { s.Delay = d > 0; if (d > 0) s.DelaySeconds = d; }));
            menu.Items.Add(new Separator());

            menu.Items.Add(Header("Picture"));
            menu.Items.Add(Choice("Show mouse pointer", s.Cursor, () => s.Cursor = !s.Cursor));
            menu.Items.Add(Choice("Add capture info", s.CaptureInfo, () => s.CaptureInfo = !s.CaptureInfo));
            menu.Items.Add(Choice("Also copy to clipboard", s.CopyToClipboard, () => s.CopyToClipboard = !s.CopyToClipboard));

            // The same default-tuple fallback applies: an unknown Effect shows as "None".
            var effect = Sub("Effect", EffectChoices.FirstOrDefault(c => c.Id == s.Effect).Label
                ?? "None");
            foreach (var (id, label) in EffectChoices)
                effect.Items.Add(Choice(label, s.Effect == id, () => s.Effect = id));
            menu.Items.Add(effect);
        }

        // All-in-One is not a video, so in that mode both the picture section and this recording
        // section appear.
        if (video || allInOne)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Header("Recording"));
            var mics = AudioMixer.Microphones();
            // A selected microphone that is no longer in the device list shows as "Windows
            // default".
            var mic = Sub("Microphone", s.Microphone
                ? mics.FirstOrDefault(x => x.Item1 == s.MicDevice).Item2 ?? "Windows default"
                : "Off");
            mic.Items.Add(Choice("Off", !s.Microphone, () => s.Microphone = false));
            // "Windows default" is checked whenever the microphone is on and MicDevice matches no
            // listed device. That includes a null MicDevice.
            mic.Items.Add(Choice("Windows default", s.Microphone && !mics.Any(x => x.Item1 == s.MicDevice),
                () => { s.Microphone = true; s.MicDevice = null; }));
            foreach (var (id, label) in mics)
                mic.Items.Add(Choice(label, s.Microphone && s.MicDevice == id,
                    () => { s.Microphone = true; s.MicDevice = id; }));
            mic.Items.Add(new Separator());
            mic.Items.Add(Choice("Reduce background noise", prefs.RecordDenoise,
                () => SetPref(st => st.RecordDenoise = !st.RecordDenoise)));
            menu.Items.Add(mic);
            menu.Items.Add(Choice("System audio", s.SystemAudio, () => s.SystemAudio = !s.SystemAudio));

            var cam = Sub("Camera", s.Camera ? "On" : "Off");
            cam.Items.Add(Choice("Off", !s.Camera, () => s.Camera = false));
            cam.Items.Add(Choice("Windows default", s.Camera && string.IsNullOrEmpty(s.CameraDevice),
                () => { s.Camera = true; s.CameraDevice = null; }));
            // The camera list is filled asynchronously, so the menu opens at once and camera
            // entries are added to it as they arrive.
            CamerasReady = FillCameras(cam);
            menu.Items.Add(cam);

            // The trailing space keeps this item's text and Tag different from the picture
            // section's "Show mouse pointer". Both items appear in All-in-One mode.
            menu.Items.Add(Choice("Show mouse pointer ", s.VideoCursor,
                () => s.VideoCursor = !s.VideoCursor));
            // Two look-at-me touches you want on, as a rule, in a video that explains something.
            menu.Items.Add(Choice("Highlight pointer", prefs.RecordHighlightCursor,
                () => SetPref(st => st.RecordHighlightCursor = !st.RecordHighlightCursor)));
            menu.Items.Add(Choice("Show clicks", prefs.RecordShowClicks,
                () => SetPref(st => st.RecordShowClicks = !st.RecordShowClicks)));
            menu.Items.Add(Choice("Start with Screen Draw on", s.ScreenDraw,
                () => s.ScreenDraw = !s.ScreenDraw));
            // The GIF choice is offered only in video modes, not in All-in-One.
            if (video) menu.Items.Add(Choice("Record as GIF (no sound)", s.Gif, () => s.Gif = !s.Gif));
        }

        menu.Items.Add(new Separator());

        // Presets: ready-made capture jobs. No presets yet → just the add and the manage entries.
        var presets = new MenuItem { Header = L.T("Presets"), Tag = "Presets" };
        foreach (var p in prefs.Presets)
        {
            // Each preset shows its hotkey at the right of the item, or nothing when it has none.
            var run = new MenuItem { Header = p.Name, InputGestureText = p.Hotkey ?? "" };
            run.Click += async (_, _) => await _service.RunPreset(p);
            presets.Items.Add(run);
        }
        // The separator goes in only when presets exist. With none, the submenu holds just the add
        // and manage entries.
        if (prefs.Presets.Count > 0) presets.Items.Add(new Separator());
        var add = new MenuItem { Header = L.T("Save these settings as a preset…"), Tag = "AddPreset" };
        add.Click += (_, _) => AddPreset();
        presets.Items.Add(add);
        var manage = new MenuItem { Header = L.T("Manage presets…") };
        manage.Click += (_, _) => Dialogs.Settings(this, _service);
        presets.Items.Add(manage);
        menu.Items.Add(presets);

        var library = new MenuItem { Header = L.T("Open Solvivan Library"), Tag = "Library" };
        library.Click += (_, _) => _service.ShowLibrary?.Invoke();
        menu.Items.Add(library);
        var settings = new MenuItem { Header = L.T("Settings…"), Tag = "Settings" };
        settings.Click += (_, _) => Dialogs.Settings(this, _service);
        menu.Items.Add(settings);
        menu.Items.Add(new Separator());
        // Keep-on-top and showing the bar at start are bar preferences.
        var top = new MenuItem { Header = L.T("Keep on top"), IsCheckable = true, IsChecked = prefs.CaptureOnTop, Tag = "OnTop" };
        // A checkable MenuItem flips IsChecked before raising Click, so this handler reads the new
        // value. It both stores the value and applies it to the open window.
        top.Click += (_, _) => { SetPref(st => st.CaptureOnTop = top.IsChecked); Topmost = top.IsChecked; };
        menu.Items.Add(top);
        var startup = new MenuItem { Header = L.T("Show this bar when Solvivan starts"), IsCheckable = true, IsChecked = prefs.CaptureAtStartup, Tag = "Startup" };
        startup.Click += (_, _) => SetPref(st => st.CaptureAtStartup = startup.IsChecked);
        menu.Items.Add(startup);
        // Options back to the defaults, in the same mode.
        var reset = new MenuItem { Header = L.T("Reset options"), Tag = "Reset" };
        reset.Click += (_, _) =>
        {
            // The mode is read before the new setup replaces the old one. Re-applying it keeps the
            // bar in the same mode while every other option returns to its default.
            var mode = CurrentMode;
            _setup = new CaptureSetup(); Find(mode).Apply(_setup); Save(); Refresh();
        };
        menu.Items.Add(reset);
        menu.IsOpen = true;
    }

    /// <summary>The cameras come in later than the rest of the menu.</summary>
    private async Task FillCameras(MenuItem cam)
    {
        // A failure of CamerasAsync ends up in the returned task, which CamerasReady holds, and is
        // not thrown here.
        foreach (var (id, label) in await CameraBubble.CamerasAsync())
            cam.Items.Add(Choice(label, _setup.Camera && _setup.CameraDevice == id,
                () => { _setup.Camera = true; _setup.CameraDevice = id; }));
        cam.Items.Add(new Separator());
        // The blur choice stays last, below its own separator, once the cameras are in.
        cam.Items.Add(Choice("Blur background", AiSettings.Load().RecordCameraBlur,
            () => SetPref(st => st.RecordCameraBlur = !st.RecordCameraBlur)));
    }

    internal static CapturePreset ToPreset(CaptureSetup s, string name)
    {
        // Video maps to Camera, Gif or Video. A picture tab keeps Scrolling, Text, Steps or
        // TimeLapse by name, and anything else becomes Image. All-in-One becomes Image.
        var mode = s.Tab == "Video"
            ? (s.VideoSelection == "CameraOnly" ? "Camera" : s.Gif ? "Gif" : "Video")
            : (s.Tab == "Image" && s.ImageSelection is "Scrolling" or "Text" or "Steps" or "TimeLapse"
                ? s.ImageSelection
                : "Image");
        // Only the selections listed here survive as the area. Window, for example, becomes
        // Region.
        var area = s.Tab == "Image" && s.ImageSelection is "Region" or "FullScreen" or "Fixed" or "Multiple" or "LastArea"
            ? s.ImageSelection
            : "Region";
        return new CapturePreset
        {
            Name = name,
            Mode = mode,
            Area = area,
            Width = s.Width,
            Height = s.Height,
            Delay = s.Delay ? s.DelaySeconds : 0,
            Cursor = s.Cursor,
            CaptureInfo = s.CaptureInfo,
            Output = s.OpenIn,
            Border = s.Effect is "Border" or "BorderShadow",
            Shadow = s.Effect is "Shadow" or "BorderShadow",
            TornEdge = s.Effect == "Torn",
            Rounded = s.Effect == "Rounded"
        };
    }

    private void AddPreset()
    {
        // The suggested name is the mode label, plus the destination unless that is the editor.
        // For example, Screen with OpenIn "Clipboard" gives "Screen → clipboard".
        var suggested = Find(CurrentMode).Label + (_setup.OpenIn == "Editor"
            ? ""
            : " → " + OpenInChoices.First(c => c.Id == _setup.OpenIn).Label.ToLowerInvariant());
        var name = Prompt.TextHook != null
            ? Prompt.TextHook("Preset name")
            : Dialogs.Prompt(this, "New preset", "Name:", suggested);
        // A cancelled or blank name saves nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed, so "  Daily  " is stored as "Daily".
        SetPref(st => st.Presets.Add(ToPreset(_setup, name.Trim())));
        // The service reloads settings so it picks up the new preset.
        _service.ReloadSettings();
        Toast.Show("Preset \"" + name.Trim() + "\" saved.", 3000);
    }
}
