/*
 * Self-tests that drive the app's real windows and report a pass flag with a note string. They
 * cover the Record bar from first showing through recording, redo, stop and throw away, then
 * picture copies, speech settings and tray hiding. Helpers at the end work the capture window's
 * Options menu. The tests share the context's service, library, capture window and output folder.
 * The tests that change saved settings load them first and save them back in finally, so later
 * tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Recording;
using Clip.Video;
using Clip.Ui;

namespace Clip;

public static partial class SelfTestAll
{
    private sealed partial class Ctx
    {
        /// <summary>The Record bar: buttons, placement, options, redo, stop and throw away.</summary>
        internal async Task<(bool ok, string info)> RecordScreenOptions()
        {
            var notes = new System.Collections.Generic.List<string>();
            bool ok = true;
            // keep is an untouched snapshot written back in finally, while save is a second load
            // whose change turns the countdown off for the test's duration.
            var keep = AiSettings.Load();
            var save = AiSettings.Load();
            save.RecordCountdown = false;          // no counting, tests don't wait
            save.Save();
            try
            {
                var scr = System.Windows.Forms.Screen.PrimaryScreen!;
                // A 640×400 region offset from the primary screen's corner; with the screen at 0,0
                // it spans x 200–840 and y 150–550 in physical pixels.
                var area = new Int32Rect(scr.Bounds.X + 200, scr.Bounds.Y + 150, 640, 400);

                // The bar: six buttons, a seventh with a mic.
                int videos = library.Search("", 500, "video", null, null, null, null, "newest").Count;
                // The video count was taken before recording starts, so the stop check can tell
                // that a new video really arrived; run is left unawaited and completes only when
                // the recording ends.
                var run = svc.RecordRegionAsync(RecordFormat.Mp4, area, "Record bar test", "test",
                    AiSettings.Load().Capture, false, null);
                // Waits for a visible bar still showing its options, before any recording has
                // begun.
                var bar = await Until<RecorderBar?>(() =>
                    System.Windows.Application.Current.Windows.OfType<RecorderBar>()
                        .FirstOrDefault(b => b.IsVisible && b.InOptions), 6000);
                if (bar == null) return (false, "no Record bar");
                await Task.Delay(700);                // past the mic meter's first sample
                // Only buttons that exist and are visible are kept; seven pass, or six when the
                // machine has no microphone.
                var names = new[] { "Cancel", "Area", "Window", "Screen", "Mic", "Options", "Record" }
                    .Where(n => FindButton(bar, n) is { IsVisible: true }).ToList();
                Check($"buttons {string.Join("/", names)}",
                    names.Count == 7 || (!AudioMixer.HasMicrophone() && names.Count == 6), notes, ref ok);

                // Centred under the area, not the middle of the screen.
                var dpi = VisualTreeHelper.GetDpi(bar);
                // ?? binds looser than /, so only the fallback is scaled; with area.X 200 and
                // width 640 the centre is 520 px, which at 150% scaling gives about 346.7 units,
                // matching bar.Left's units.
                double areaCentre = (bar.Anchor?.X ?? (area.X + area.Width / 2.0) / dpi.DpiScaleX);
                double barCentre = bar.Left + bar.ActualWidth / 2;
                // With an anchor, the bar's vertical middle must be within 4 of it; otherwise its
                // top, converted back to pixels, must sit no higher than 30 px above the area's
                // bottom (520 in the example).
                bool under = bar.Anchor != null
                    ? Math.Abs(bar.Top + bar.ActualHeight / 2 - bar.Anchor.Value.Y) < 4
                    : bar.Top * dpi.DpiScaleY >= area.Y + area.Height - 30;
                // Passes only when the horizontal offset is under 4, the vertical test held and
                // the bar is narrower than 720.
                Check($"{(bar.Anchor == null ? "centred under the area" : "in the capture bar's place")}" +
                    $" ({barCentre - areaCentre:0} px), {bar.ActualWidth:0} px wide",
                    Math.Abs(barCentre - areaCentre) < 4 && under && bar.ActualWidth < 720, notes, ref ok);
                Snap(bar, "record-bar.png");

                // Options: a menu of choices.
                Press(FindButton(bar, "Options"));
                await Task.Delay(400);
                // A missing popup child gives 0 boxes, which fails the at-least-eight check.
                var menu = bar.OptionsPopup.Child;
                int boxes = menu == null ? 0 : Descendants<CheckBox>(menu).Count();
                Check($"Options menu open with {boxes} choices",
                    bar.OptionsPopup.IsOpen && boxes >= 8, notes, ref ok);
                if (menu is FrameworkElement fe)
                {
                    // Max(1, …) keeps the bitmap at least 1×1 even if the menu has no laid-out
                    // size yet.
                    var im = new RenderTargetBitmap((int)Math.Max(1, fe.ActualWidth), (int)Math.Max(1, fe.ActualHeight),
                        96, 96, PixelFormats.Pbgra32);
                    im.Render(fe);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, "record-options.png"), ClipFile.EncodePng(im));
                }
                // Closed before the mic presses so the popup does not stay over the bar.
                bar.OptionsPopup.IsOpen = false;

                // Mic: switches the meter on and off.
                if (AudioMixer.HasMicrophone())
                {
                    // The meter must already be running when the bar opens; the two presses turn
                    // it off and back on, leaving the starting state.
                    bool startedLive = bar.MeterRunning;
                    Press(FindButton(bar, "Mic"));
                    bool off = !bar.MeterRunning && bar.MicCheck.IsChecked == false;
                    Press(FindButton(bar, "Mic"));
                    bool onAgain = bar.MeterRunning && bar.MicCheck.IsChecked == true;
                    Check("mic level live, Mic turns it off and on", startedLive && off && onAgain, notes, ref ok);
                }

                // Screen sets the bar to the whole screen, Enter records.
                Press(FindButton(bar, "Screen"));
                await Task.Delay(300);
                var whole = scr.Bounds;
                // Clearing the low bit rounds the expected width down to even, so a 1365-px screen
                // expects 1364.
                Check("Screen → the whole screen", bar.Region.X == whole.X &&
                    bar.Region.Width == (whole.Width & ~1) && bar.Mode == "screen", notes, ref ok);
                // Puts the small test area back so the recording is not the whole screen.
                bar.SetRegion(area);
                bar.Activate();
                await Task.Delay(150);
                // Enter is raised as a preview key-down directly on the bar, which needs the bar's
                // presentation source; the bar was activated first.
                bar.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(bar)!,
                    0, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
                // The Stop button appearing is taken as the sign that recording has begun.
                var stopBtn = await Until<Button?>(() => FindButton(bar, "Stop"), 6000);
                Check("Enter → recording", stopBtn != null && !bar.InOptions, notes, ref ok);
                Check("start sound", Sounds.Last == "start", notes, ref ok);

                // Recording, it shrinks to a pill at the screen edge.
                await Task.Delay(400);
                // A pill means under 110 wide and more than three times as tall as wide, e.g. 100
                // wide needs over 300 tall.
                Check($"pill at the screen edge ({bar.ActualWidth:0}×{bar.ActualHeight:0})",
                    bar.ActualWidth < 110 && bar.ActualHeight > bar.ActualWidth * 3, notes, ref ok);
                Snap(bar, "record-pill.png");

                // Redo the last part: asks how far back, then carries on.
                await Task.Delay(5600);
                // About six seconds have been recorded by now, so there is more than five seconds
                // to take back.
                Press(FindButton(bar, "Redo the last part"));
                await Task.Delay(300);
                var redoList = bar.FlyoutPopup.Child;
                Check("Redo asks how far back (paused meanwhile)",
                    bar.FlyoutPopup.IsOpen && bar.Recorder!.Paused && redoList != null &&
                    FindButton(redoList, "5 seconds") != null, notes, ref ok);
                if (redoList != null)
                {
                    // The amount is chosen first, then Redo confirms it.
                    Press(FindButton(redoList, "5 seconds"));   // which amount, then go
                    Press(FindButton(redoList, "Redo"));
                }
                await Task.Delay(300);
                // Exactly one cut should be recorded, and the recorder must be running again.
                Check("carries on after the redo", bar.Recorder is { Paused: false } && bar.Cuts.Count == 1, notes, ref ok);
                await Task.Delay(3000);

                // Stop: saved, five seconds shorter for the redo, the saved sound.
                var recorded = bar.Recorder!.Elapsed;
                // Elapsed was read before Stop, so it is the length the recorder reported.
                Press(FindButton(bar, "Stop"));
                // Waits for the recording task, giving up after 30 s without throwing.
                await Task.WhenAny(run, Task.Delay(30000));
                var last = library.Search("", 500, "video", null, null, null, null, "newest")
                    .FirstOrDefault(g => g.Title == "Record bar test");
                // If no video with this title exists or the count has not grown, the duration is
                // zero and the check fails.
                var got = last == null || library.Search("", 500, "video", null, null, null, null, "newest").Count <= videos
                    ? TimeSpan.Zero : Mp4Duration(last.Path);
                // Elapsed 9.4 s would expect 4.4 s in the file; the check allows 0.9 s either way.
                var expected = recorded.TotalSeconds - 5;
                // Any cut error is appended, cut to 400 characters.
                Check($"saved {got.TotalSeconds:0.0} s of {recorded.TotalSeconds:0.0} s recorded " +
                    $"(expected ≈ {expected:0.0})" +
                    (RecorderBar.LastCutError is { } ce ? $" cut error: {ce[..Math.Min(400, ce.Length)]}" : ""),
                    Math.Abs(got.TotalSeconds - expected) < 0.9, notes, ref ok);
                Check("saved sound", Sounds.Last == "saved", notes, ref ok);
                // ToList takes a snapshot, since closing windows changes the application's window
                // list.
                foreach (var v in System.Windows.Application.Current.Windows.OfType<VideoWindow>().ToList()) v.Close();
                await Settle();

                // Throw away: asks first, nothing is saved.
                int before = library.Search("", 500, "video", null, null, null, null, "newest").Count;
                // A second recording, counted against before, checks that throwing away adds
                // nothing.
                run = svc.RecordRegionAsync(RecordFormat.Mp4, area, "Throw away test", "test",
                    AiSettings.Load().Capture, false, null);
                bar = await Until<RecorderBar?>(() =>
                    System.Windows.Application.Current.Windows.OfType<RecorderBar>()
                        .FirstOrDefault(b => b.IsVisible && b.InOptions), 6000);
                if (bar == null) return (false, $"no second bar | {string.Join(", ", notes)}");
                await Task.Delay(500);
                Press(FindButton(bar, "Record"));
                await Until<Button?>(() => FindButton(bar, "Stop"), 6000);
                await Task.Delay(1500);
                Press(FindButton(bar, "Throw away"));
                await Task.Delay(300);
                // The question counts as asked when the flyout is open while the bar is still
                // visible.
                bool asked = bar.FlyoutPopup.IsOpen && bar.IsVisible;
                var pop = bar.FlyoutPopup.Child;
                if (pop != null) Press(FindButton(pop, "Confirm throw away"));
                // Waits at most 10 s for the recording task to end.
                await Task.WhenAny(run, Task.Delay(10000));
                int after = library.Search("", 500, "video", null, null, null, null, "newest").Count;
                // The bar must be gone and the library count unchanged.
                Check("Throw away asks, then nothing is saved",
                    asked && !bar.IsVisible && after == before, notes, ref ok);

                // The sounds are wired and silent unless turned on.
                var chime = Sounds.Wave("saved");
                // Bytes 0 and 8 are checked against the 'R' and 'W' of a RIFF/WAVE header, the
                // chime must exceed 20000 bytes, and fresh settings must have sounds off.
                Check($"sounds made ({chime.Length / 1024} KB chime), off unless turned on",
                    chime.Length > 20000 && chime[0] == 'R' && chime[8] == 'W' && !new AiSettings().Sounds,
                    notes, ref ok);

                return (ok, string.Join(", ", notes));
            }
            finally
            {
                // Runs on any exit, including early returns, restoring the settings and closing
                // leftover bars.
                keep.Save();
                foreach (var b in System.Windows.Application.Current.Windows.OfType<RecorderBar>().ToList()) b.Close();
            }
        }

        /// <summary>Pictures keep a copy in one chosen folder.</summary>
        internal async Task<(bool ok, string info)> PictureCopies()
        {
            // Copies go to a folder under the test output; the old copy folder is put back in
            // finally.
            var dir = System.IO.Path.Combine(_dir, "copies");
            var keepDir = AppPaths.PictureCopyDir;
            AppPaths.PictureCopyDir = dir;
            var keepSt = AiSettings.Load();
            try
            {
                // A 120×80 picture captured now, which the check expects to be copied.
                var doc = new ClipDocument { Original = Solid(120, 80, System.Windows.Media.Colors.SteelBlue) };
                var path = AppPaths.NewCapturePath(doc.Meta.CapturedAt, ".clip");
                ClipFile.Save(doc, path);
                // The expected copy has the picture file's name for that capture, inside the
                // chosen folder.
                var copy = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(AppPaths.PictureOf(path)));
                bool made = System.IO.File.Exists(copy);

                // Editing it updates it.
                var t0 = System.IO.File.GetLastWriteTimeUtc(copy);
                // The pause gives the file's write time room to change, so a second save shows as
                // newer.
                await Task.Delay(50);
                doc.Page.Effects.Border = true;
                ClipFile.Save(doc, path);
                bool updated = System.IO.File.GetLastWriteTimeUtc(copy) > t0;

                // A picture from another day has no copy.
                var older = new ClipDocument { Original = Solid(60, 40, System.Windows.Media.Colors.OrangeRed) };
                // Dated three days back; the check expects no copy for it.
                older.Meta.CapturedAt = DateTime.Now.AddDays(-3);
                var other = AppPaths.NewCapturePath(older.Meta.CapturedAt, ".clip");
                ClipFile.Save(older, other);
                bool oldNot = !System.IO.File.Exists(System.IO.Path.Combine(dir,
                    System.IO.Path.GetFileName(AppPaths.PictureOf(other))));

                var win = new SettingsWindow(null, svc);
                win.Show();
                await Settle();
                // The combo's item texts, compared later against the exact three choices in order.
                var items = win.PictureCopyCombo.Items
                    .Cast<System.Windows.Controls.ComboBoxItem>().Select(i => i.Content?.ToString()).ToList();
                // Quick hold is on by default.
                bool quickOn = win.HoldQuickCheck.IsChecked == true;
                // Pick Desktop, turn quick hold off, save.
                win.PictureCopyCombo.SelectedIndex = 1;
                win.HoldQuickCheck.IsChecked = false;
                // Any question Save asks is answered No.
                win.AskOverride = _ => MessageBoxResult.No;       // don't clear it
                Click(win.SaveButton);
                await Settle();
                var sett = AiSettings.Load();
                // Index 1 must be saved as the "Desktop" folder, along with quick hold off.
                bool saved = sett.PictureCopyFolder == "Desktop" && !sett.HoldQuick;
                // The Desktop choice must map to the system's desktop directory.
                bool folderRight = AppPaths.CopyDirFor("Desktop") == Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);

                if (win.IsVisible) win.Close();
                return (made && updated && oldNot &&
                    items.SequenceEqual(["Nowhere else", "Desktop", "Choose a folder…"]) && quickOn &&
                    saved && folderRight,
                    $"copied={made}, edit updated it={updated}, old capture not copied={oldNot}, " +
                    $"choices={string.Join(" / ", items)}, quick hold on by default={quickOn}, " +
                    $"saved Desktop + quick off={saved}, Desktop folder right={folderRight}, " +
                    $"OneDrive Desktop={AppPaths.DesktopInOneDrive}");
            }
            finally
            {
                // The settings are restored first, then the service reloads them, then the copy
                // folder goes back.
                keepSt.Save();
                svc.ReloadSettings();
                AppPaths.PictureCopyDir = keepDir;
            }
        }

        /// <summary>Settings offers the offline speech model and language.</summary>
        internal async Task<(bool ok, string info)> MeetingSettings()
        {
            var win = new SettingsWindow(null, svc);
            win.Show();
            await Settle();

            // Model texts for the result; selection below is made by Tag, not by text.
            var models = win.SpeechModelCombo.Items
                .Cast<System.Windows.Controls.ComboBoxItem>().Select(i => (string)i.Content!).ToList();
            var langs = win.SpeechLanguageCombo.Items
                .Cast<System.Windows.Controls.ComboBoxItem>().Select(i => (string)i.Content!).ToList();
            win.SpeechModelCombo.SelectedItem = win.SpeechModelCombo.Items
                .Cast<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag! == "small");
            await Settle();
            // Offers to download the model unless it is already there.
            string status = win.WhisperStatus.Text;
            // If the small model is installed, the download button must be collapsed; otherwise it
            // must be visible with "488 MB" in its text.
            bool offerDownload = LocalModels.Installed(LocalModels.Model("small"))
                ? win.WhisperButton.Visibility == Visibility.Collapsed
                : win.WhisperButton.Visibility == Visibility.Visible
                  && ((string)win.WhisperButton.Content).Contains("488 MB");
            win.SpeechLanguageCombo.SelectedItem = win.SpeechLanguageCombo.Items
                .Cast<System.Windows.Controls.ComboBoxItem>().First(i => (string)i.Tag! == "en");

            win.AskOverride = _ => MessageBoxResult.No;
            Click(win.SaveButton);
            await Settle();
            var s = AiSettings.Load();
            // Reads back what Save wrote before the values are reset.
            bool saved = s.SpeechModel == "small" && s.SpeechLanguage == "en";
            s.SpeechModel = "base";           // back to the default
            s.SpeechLanguage = "";
            s.Save();
            if (win.IsVisible) win.Close();

            // Passes with four models whose fourth starts "Large v3 Turbo", "Detect automatically"
            // first among the languages, Albanian offered, the download state right and the save
            // correct.
            return (models.Count == 4 && models[3].StartsWith("Large v3 Turbo") &&
                    langs.Contains("Albanian") && langs[0] == "Detect automatically" &&
                    offerDownload && saved,
                $"models [{string.Join(" | ", models)}], {langs.Count} languages, " +
                $"status \"{status}\", download offered={offerDownload}, saved={saved}");
        }

        /// <summary>
        /// Shows and brings forward the shared capture window and returns it.
        /// </summary>
        internal CaptureWindow Open()
        {
            cw.Show();
            cw.Activate();
            return cw;
        }

        internal async Task<(bool ok, string info)> TrayHideShow()
        {
            // Other visible capture windows are hidden and stay hidden after the test.
            var others = System.Windows.Application.Current.Windows.OfType<CaptureWindow>()
                .Where(w => w != cw && w.IsVisible).ToList();
            foreach (var w in others) w.Hide();               // other capture windows out of the way
            // Double-clicking the tray icon hides the window.
            svc.TrayDoubleClick();
            await Settle();
            bool hidden = !cw.IsVisible;
            svc.TrayDoubleClick();                            // shows it
            await Settle();
            bool shown = cw.IsVisible;
            svc.TrayDoubleClick();                            // hides it again
            await Settle();
            bool hiddenAgain = !cw.IsVisible;
            svc.TrayDoubleClick();                            // and back, leaving it as it was
            await Settle();
            return (hidden && shown && hiddenAgain && cw.IsVisible,
                $"hid={hidden}, showed={shown}, hid again={hiddenAgain}, showing={cw.IsVisible}");
        }

        /// <summary>Options menu: open it and tick/untick a checkbox.</summary>
        internal void ToggleBox(string tag, string? under = null)
        {
            // Throws with the option's name, and its parent's name if one was given, when the item
            // is not found.
            cw.ShowOptions();
            if (FindItem(cw.OptionsMenu, tag, under) is not { } hit)
                throw new InvalidOperationException($"no option \"{tag}\"" +
                    (under != null ? $" under \"{under}\"" : ""));
            // Raising Click instead of setting IsChecked lets the item's handlers run as a real
            // click would.
            hit.RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
            cw.OptionsMenu.IsOpen = false;
        }

        /// <summary>Reports whether the option is ticked - opens the menu itself.</summary>
        internal bool Ticked(string tag, string? under = null)
        {
            cw.ShowOptions();
            var it = FindItem(cw.OptionsMenu, tag, under);
            // A missing item gives null, which reads as not ticked.
            bool? ch = it?.IsChecked;
            cw.OptionsMenu.IsOpen = false;
            return ch == true;
        }

        /// <summary>Makes the option said to be so.</summary>
        internal void SetBox(string tag, bool on, string? under = null)
        {
            // Reads the state first and toggles at most once, so repeated calls with the same
            // value change nothing.
            if (Ticked(tag, under) != on) ToggleBox(tag, under);
        }
    }
}
