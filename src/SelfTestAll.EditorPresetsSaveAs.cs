/*
 * Runs end-to-end checks inside one editor session: accessible names on editor buttons, a preset
 * created in the settings window and fired by its hotkey, Save As with its remembered folder and
 * file type, and the auto-zoom video export. Each check returns a pass flag and a detail string
 * for the report. Hooks on Prompt answer dialogs without user input, and the previous hook is put
 * back afterwards. PresetRoundTrip clears the presets and hotkeys it added and reloads the
 * settings, so later checks start without them.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Clip.Ai;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Ui;
using Clip.Video;

using CaptureMode = Clip.Capture.CaptureMode;

namespace Clip;

/// <summary>Drives the app's windows and keyboard/mouse paths end-to-end.</summary>
public static partial class SelfTestAll
{
    sealed partial class EditorSession
    {
    /// <summary>The saved billing capture and the library it is in.</summary>
    public ClipDocument billing;
    /// <summary>
    /// ZoomEffect searches this library for the newest video recording that has a clicks file.
    /// </summary>
    public ClipLibrary library;

    /// <summary>Every visible icon-only button with a tooltip in the editor exposes an accessible name, and the shared
    /// button style carries a focus ring.</summary>
    async Task<(bool, string)> CheckNames()
    {
        // Opens a fresh editor on the billing clip, reloaded from its file on disk.
        EditorWindow editor = svc.OpenEditor(ClipFile.Load(billing.FilePath));
        // Settles so layout has run before IsVisible is read.
        await Settle();
        // Only visible, icon-only buttons that have a tooltip must carry a name, because a button
        // with string content is labelled by its text.
        List<ButtonBase> unnamed = Descendants<ButtonBase>(editor)
            .Where(b => b.IsVisible && b.Content is not string && string.IsNullOrEmpty(AutomationProperties.GetName(b)) && b.ToolTip is not null)
            .ToList();
        // Counts named buttons, hidden ones included. Requiring more than 20 stops the check from
        // passing when the search finds almost nothing.
        int named = Descendants<ButtonBase>(editor).Count(b => !string.IsNullOrEmpty(AutomationProperties.GetName(b)));
        // Passes if the shared "Btn" style has a setter that gives FocusVisualStyle a Style value.
        bool focusRing = ((Style)Application.Current.Resources["Btn"]).Setters.OfType<Setter>()
            .Any(x => x.Property == FrameworkElement.FocusVisualStyleProperty && x.Value is Style);
        editor.MarkClean();
        editor.Close();
        // The detail lists at most six unnamed buttons, each as its type name and tooltip.
        return (unnamed.Count == 0 && named > 20 && focusRing,
            $"{named} buttons named, unnamed: {unnamed.Count} [{string.Join(" | ", unnamed.Take(6).Select(b => $"{b.GetType().Name}:{b.ToolTip}"))}], focus ring style={focusRing}");
    }

    /// <summary>
    /// Adds a preset through the settings window, checks that it and an Image hotkey persist and
    /// register, fires the preset, checks the library sidebar, then removes both.
    /// </summary>
    async Task<(bool, string)> PresetRoundTrip()
    {
        string folder = Path.Combine(_dir, "preset-out");
        SettingsWindow s = new(null, svc) { ShowActivated = false };
        s.Show();
        await Settle();

        // Answers the preset dialog with a name, an output folder and a hotkey, and returns true
        // to accept it. The hook is cleared after the save, so it answers only this one Add.
        Prompt.PresetHook = p => { p.Name = "Layout five"; p.SaveToFolder = folder; p.Hotkey = "Ctrl+Alt+Shift+F9"; return true; };
        Click(s.AddPresetButton);
        // Sets a second combination on the Image mode's box, so both preset hotkeys and mode
        // hotkeys are checked through one save.
        s.HotkeyBoxes.First(b => (CaptureMode)b.Tag! == CaptureMode.Image).Set("Ctrl+Alt+Shift+F8");
        Click(s.SaveButton);
        await Settle();
        Prompt.PresetHook = null;

        AiSettings a = AiSettings.Load();
        // Requires exactly one preset, so leftovers from an earlier run make this fail.
        bool saved = a.Presets.Count == 1 && a.Presets[0].Hotkey == "Ctrl+Alt+Shift+F9" && a.Hotkeys.GetValueOrDefault("Image") == "Ctrl+Alt+Shift+F8";
        // A hotkey counts as registered when the service did not list it in HotkeyFailures.
        bool registered = !svc.HotkeyFailures.Contains("Ctrl+Alt+Shift+F9") && !svc.HotkeyFailures.Contains("Ctrl+Alt+Shift+F8");

        // fire the preset hotkey
        PostMessageW(svc.MessageWindow, 0x0312, 0xC140, IntPtr.Zero);
        // Waits with a limit of 6000 for the quick capture fired by the posted hotkey message to
        // get a file path. The result stays null if none arrives.
        string? source = await Until(() => svc.LastQuickCapture?.FilePath, 6000);
        bool border = svc.LastQuickCapture?.Page.Effects.Border is true;

        // the library sidebar lists the preset after a refresh
        LibraryWindow w = svc.ShowLibrary();
        w.Refresh();
        await Settle();
        bool button = w.PresetButtons.Children.Count == 1;
        // The tray submenu is reported only and does not affect the pass flag.
        bool trayMenu = svc.TrayMenu?.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().Any(i => i.Text == "Presets") is true;

        // Settings are reloaded before clearing, so the cleanup writes back the current file and
        // not the copy read earlier.
        a = AiSettings.Load();
        a.Presets.Clear();
        a.Hotkeys.Clear();
        a.Save();
        svc.ReloadSettings();
        return (saved && registered && source != null && border && button,
            $"saved={saved}, hotkeys registered={registered}, preset hotkey → {Path.GetFileName(source ?? "nothing")}, border={border}, sidebar button={button}, tray submenu={trayMenu}");
    }

    /// <summary>Save as: the chosen file is written, the editor closes, folder and file type are remembered and the type is
    /// suggested next time, the clip stays in the library; cancelling keeps the editor open.</summary>
    async Task<(bool, string)> SaveAsRoundTrip()
    {
        // Creates the folder first so the returned target path is in a real directory.
        string folder = Path.Combine(_dir, "saved-as");
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, "Layout test.jpg");
        string? suggested = null;
        var previous = Prompt.SaveFileHook;
        // The hook records the name the editor suggests and picks the target without a dialog.
        Prompt.SaveFileHook = (_, name) => { suggested = name; return target; };
        try
        {
            editor.SaveCmdExecute();
        }
        finally
        {
            // Restored in finally, so a failing save still leaves the previous hook in place.
            Prompt.SaveFileHook = previous;
        }
        await Settle();
        // More than 1000 bytes is required as evidence that real image data was written, not an
        // empty file.
        bool written = File.Exists(target) && new FileInfo(target).Length > 1000;
        bool closed = !editor.IsVisible;
        AiSettings ai = AiSettings.Load();
        bool remembered = ai.LastSaveFolder == folder && ai.LastSaveExt == ".jpg";
        // re-opening suggests the remembered extension
        bool stillThere = File.Exists(editor.Document.FilePath);
        // Reopens the clip from its original file. That file still existing shows the clip stayed
        // in the library after Save As.
        var reopened = svc.OpenEditor(ClipFile.Load(editor.Document.FilePath));
        string? suggested2 = null;
        // Returning null acts as a cancelled dialog.
        Prompt.SaveFileHook = (_, name) => { suggested2 = name; return null; };   // cancel
        try
        {
            reopened.SaveCmdExecute();
        }
        finally
        {
            Prompt.SaveFileHook = previous;
        }
        bool stayed = reopened.IsVisible;
        Close(reopened);
        return (written && closed && remembered && stillThere && suggested2?.EndsWith(".jpg") is true && stayed,
            $"suggested \"{suggested}\", written={written}, editor closed={closed}, folder+type remembered={remembered}, still in library={stillThere}, next suggestion \"{suggested2}\", cancel keeps it open={stayed}");
    }

    /// <summary>Zoom effect: the camera starts unzoomed and zooms in at the first click, the exported frames differ from
    /// the source, and the output's size and duration read back.</summary>
    async Task<(bool, string)> ZoomEffect()
    {
        // Picks the most recent video among up to 500 search results that has a clicks file next
        // to it.
        LibraryItem? item = library.Search("", 500, kind: "video").Where(v => File.Exists(AutoZoom.ClicksPath(v.Path))).OrderByDescending(v => v.CapturedAt).FirstOrDefault();
        if (item is null)
            return (false, "no recording with clicks");
        var clicks = AutoZoom.LoadClicks(item.Path);
        // Camera zoom is sampled at 0 s and 0.05 s after the first click. The check expects below
        // 1.01 at the start and above 1.5 after the click.
        var (z0, _, _) = AutoZoom.Camera(clicks, 0, 800, 500, 1.8);
        var (zIn, cx, cy) = AutoZoom.Camera(clicks, clicks[0].t + 0.05, 800, 500, 1.8);
        string outPath = Path.Combine(_dir, "zoom-test.mp4");
        await Task.Run(() => VideoExporter.Export(item.Path, outPath, clicks));
        // Both frames are taken 0.1 s after the first click, when the export should already be
        // zoomed.
        System.Windows.Media.Imaging.BitmapSource before = await VideoFrame(item.Path, TimeSpan.FromSeconds(clicks[0].t + 0.1));
        System.Windows.Media.Imaging.BitmapSource after = await VideoFrame(outPath, TimeSpan.FromSeconds(clicks[0].t + 0.1));
        double diff = 0;
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
            {
                // Samples a 20x20 grid at cell centres. For example, width 1920 gives x=0 → 48 and
                // x=19 → 1872. The absolute RGB differences are summed, and the pass needs more
                // than 300.
                int px = (int)(before.PixelWidth * (x + 0.5) / 20), py = (int)(before.PixelHeight * (y + 0.5) / 20);
                var a = Pixel(before, px, py);
                var b = Pixel(after, px, py);
                diff += Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b);
            }
        // output duration read back via MediaProperties (must match the source)
        var outFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(outPath);
        // A non-zero width shows the exported file has readable video properties.
        Windows.Storage.FileProperties.VideoProperties props = await outFile.Properties.GetVideoPropertiesAsync();
        Windows.Media.Editing.MediaClip outClip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(outFile);
        var inFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(item.Path);
        Windows.Media.Editing.MediaClip inClip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(inFile);
        // The pass requires the output and source durations to differ by less than 0.6 s.
        double outSec = outClip.OriginalDuration.TotalSeconds, inSec = inClip.OriginalDuration.TotalSeconds;
        return (z0 < 1.01 && zIn > 1.5 && diff > 300 && Math.Abs(outSec - inSec) < 0.6 && props.Width != 0,
            $"zoom 0 s={z0:0.00}, at click={zIn:0.00} centred near ({cx:0},{cy:0}); output {props.Width}x{props.Height} {outSec:0.0}s (source {inSec:0.0}s); frames differ={diff > 300}");
    }
    }
}
