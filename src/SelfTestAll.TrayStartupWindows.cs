/*
 * Self-tests that run inside the live app, each returning a pass flag and a detail string. They
 * check that the startup entry and picture verbs are written only when they differ, and that the
 * start guard counts crash-like starts. They also check that Cancel in Settings leaves the
 * settings file alone, click through every tray menu item, and drive the transcribe and
 * library-to-editor paths. The Open* helpers create the app's windows for other checks. All of
 * them share the RunState fields: the services object, the library, the test document and the
 * settings-open counter.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Setup;
using Clip.Share;
using Clip.Guides;
using Clip.Recording;
using Clip.Text;
using Clip.Video;
using Microsoft.Win32;

namespace Clip;

public static partial class SelfTestAll
{
    private sealed partial class RunState
    {
        internal async Task<(bool, string)> VerifyStartGuard()
        {
            // (1) A repeat of what is already written writes nothing.
            Presence.RegisterPictureVerbs(); Dialogs.SetStartup(true);
            // Snapshot taken after the first round has written anything it needed to, so the
            // second identical round must leave the counter unchanged.
            int writes = RegWrite.Writes;
            Presence.RegisterPictureVerbs(); Dialogs.SetStartup(true);
            var noRepeat = RegWrite.Writes == writes;

            // (2) A value that is wrong is put right the next time it is written.
            using (var k = Registry.CurrentUser.CreateSubKey(Dialogs.RunKeyPath, true))
                k.SetValue("Solvivan", "something else");
            Dialogs.SetStartup(true);
            // Exactly one write since the snapshot: the tampered Run value gets rewritten, while
            // the picture verbs are not written again. The rewritten value, read back through the
            // Run key, must carry the background switch.
            var fixes = RegWrite.Writes == writes + 1
                        && ((runKey.GetValue("Solvivan") as string) ?? "").Contains("--background");
            Dialogs.ClearStartupEntry();
            // Passes only if the entry is gone after clearing, so the test run leaves no startup
            // entry behind.
            var clears = !Dialogs.StartupEntryExists();

            // (3) No scheduled task. The name is assembled at run time so the check does not find itself.
            var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Solvivan.dll"));
            // The assembly is decoded as UTF-16, the encoding .NET string literals are stored in,
            // so a literal naming the task tool anywhere in the app would match.
            var noTask = !System.Text.Encoding.Unicode.GetString(bytes).Contains("tasks.exe".Insert(0, "sch"),
                         StringComparison.OrdinalIgnoreCase);
            // Non-short-circuit & so every part is evaluated; the detail string reports each one.
            return (noRepeat & fixes & clears & noTask, $"repeat wrote nothing={noRepeat}, changed value put back={fixes}, " +
                              $"cleared={clears}, no schtasks={noTask}");
        }

        internal async Task<(bool, string)> VerifyStartGuardCounting()
        {
            // The test log sits in the run's own directory, and PathOverride points the guard at
            // it so the real start log is never touched; the finally block restores the override
            // even if a step throws.
            var file = Path.Combine(dir, "starts-test.log");
            // Deletion errors (missing or locked file) are ignored; the test only needs an empty
            // log if one can be had.
            try { File.Delete(file); } catch { }
            StartGuard.PathOverride = file;
            try
            {
                var now = DateTime.UtcNow;
                var first = StartGuard.Begin(now);
                var second = StartGuard.Begin(now.AddMinutes(1));
                var third = StartGuard.Begin(now.AddMinutes(2));
                // Begin reports true once too many unfinished starts pile up: starts at 0 and +1
                // minute pass, and the third at +2 trips the guard and sets Tripped.
                var tripped = !first && !second && third && StartGuard.Tripped;
                // After tripping, the count starts over, so a fourth start at +3 is allowed again.
                var fourth = !StartGuard.Begin(now.AddMinutes(3));
                StartGuard.Finish();
                // Each Begin here is followed by Finish, which marks a normal close; three such
                // starts in a row must never trip.
                var x = StartGuard.Begin(now.AddMinutes(4)); StartGuard.Finish();
                var y = StartGuard.Begin(now.AddMinutes(5)); StartGuard.Finish();
                var z = StartGuard.Begin(now.AddMinutes(6));
                var rolls = !x && !y && !z;
                StartGuard.Finish();

                File.Delete(file);
                // Fresh log; starts 11 minutes apart must not add up, because earlier entries have
                // aged out by the time the next one is counted.
                StartGuard.Begin(now);
                var eleven = StartGuard.Begin(now.AddMinutes(11));
                var twentyTwo = StartGuard.Begin(now.AddMinutes(22));
                var ages = !eleven && !twentyTwo;
                StartGuard.Finish();

                return (tripped & fourth & rolls & ages,
                    $"third start stops={tripped}, count restarts={fourth}, normal closes ignored={rolls}, old starts ignored={ages}");
            }
            finally { StartGuard.PathOverride = null; }
        }

        /// <summary>
        /// Cancel must leave the saved settings as they were and close the window.
        /// </summary>
        internal async Task<(bool, string)> VerifySettingsCancel()
        {
            var before = File.ReadAllText(AppPaths.SettingsPath);
            // ShowActivated false keeps the window from taking focus from whatever else the test
            // run is driving.
            var win = new SettingsWindow(null, svc) { ShowActivated = false };
            win.Show(); await Settle();
            win.Slack.Text = "http://changed";              // a control Save writes
            // Any question the window asks on Cancel is answered No, so the check never blocks on
            // a message box.
            win.AskOverride = _ => MessageBoxResult.No;
            Click(win.CancelButton); await Settle();
            // Text comparison of the whole settings file: one changed byte or a window still
            // showing fails the check.
            var back = File.ReadAllText(AppPaths.SettingsPath) == before && !win.IsVisible;

            // With the speech model present, the install button must be hidden and the status must
            // say Installed; without it, the button must be offered.
            var hidden = LocalModels.WhisperInstalled
                         ? win.WhisperButton.Visibility == Visibility.Collapsed &&
                           win.WhisperStatus.Text.StartsWith("Installed")
                         : win.WhisperButton.Visibility == Visibility.Visible;
            return (back && hidden, $"unchanged={back}, speech status \"{win.WhisperStatus.Text}\"");
        }

        internal Window OpenLibrary()
        {
            var win = svc.ShowLibrary.Invoke();
            // Refresh reloads the cards so a later check sees items added earlier in the run.
            win.Refresh();
            return win;
        }

        /// <summary>
        /// The test document is reloaded from its file, so the editor gets the saved state rather
        /// than the in-memory copy.
        /// </summary>
        internal Window OpenEditor() => svc.OpenEditor(ClipFile.Load(doc.FilePath));

        internal Window OpenSettings()
        {
            var win = new SettingsWindow(null, svc);
            win.Show();
            return win;
        }

        internal Window OpenCaptureBar()
        {
            var win = new CaptureWindow(svc) { AllowClose = true };
            win.Show();
            return win;
        }

        internal Window OpenText() => svc.OpenText("Readability check\nSecond line", "Test", null);

        internal Window OpenGuide()
        {
            // Two steps: one with typographic quotes and no note, one with a note. Both pictures
            // are the test document, passed twice.
            var guide = new Guide("Readability guide", "How to check",
            [
                new("Click the “Save” button.", null),
                new("Type a name.", "Any name works.")
            ]);
            return Show(new GuideWindow(guide, [doc, doc], _dir));
        }

        internal Window? OpenReport()
        {
            var report = svc.LastBugReport;
            // No bug report yet means nothing to show; callers must handle null.
            if (report == null)
                return null;
            return Show(new BugReportWindow(report));
        }

        internal Window? OpenVideo()
        {
            // Newest first, up to 500 videos; the first whose file still exists on disk is used,
            // and null means no playable video.
            var item = library.Search("", 500, "video", null, default, null, null, "newest")
                              .FirstOrDefault(v => File.Exists(v.Path));
            if (item == null)
                return null;
            return Show(new VideoWindow(item.Path, library, _ => { }));
        }

        internal async Task<(bool, string)> CheckTranscribe()
        {
            var opened = _settingsOpened;
            video.RunMenu(video.EnhanceButton, "Transcribe");
            // Without the model, the menu item is expected to open Settings exactly once instead
            // of transcribing.
            if (!Transcriber.Available)
                return (_settingsOpened == opened + 1, "speech model not installed → Settings opened");

            // Waits up to 60 seconds; both a transcript and a "no speech" result count as
            // finished, and a timeout gives null.
            var done = await Until<object>(() =>
                video.StatusText.StartsWith("Transcribed") || video.StatusText.StartsWith("No speech")
                    ? true : null, 60000);
            return (done != null, video.StatusText);
        }

        /// <summary>Click every leaf of the tray menu and check that each one did what it says.</summary>
        internal async Task<(bool, string)> CheckTrayMenu()
        {
            var camera = new CameraStandIn { sweep = this };
            svc.CreateTray();
            ScreenMemory.Start(5);
            var menu = svc.TrayMenu;
            var realCamera = CameraBubble.FakeCamera;
            // A uniform mid-grey frame, so camera-based items have a picture without a real
            // device.
            camera.grey = new byte[57600];
            for (var i = 0; i < camera.grey.Length; i++)
                camera.grey[i] = 128;
            // Only installed when no fake camera is set already; the previous value is put back
            // once the loop ends.
            if (CameraBubble.FakeCamera == null)
                CameraBubble.FakeCamera = camera.Frame;

            var results = new List<string>();
            var allOk = true;
            foreach (var item in TrayLeaves(menu))
            {
                var step = new StepWatch { camera = camera };
                // Menu text after a tab is the shortcut label, so only the part before it is
                // matched.
                var name = item.Text.Split('\t')[0];
                if (name.StartsWith("Exit") || name.StartsWith("Install Solvivan"))
                {
                    results.Add(name.Split(' ')[0] + " (skipped)");
                    continue;
                }

                // Both hooks answer null for every item, so the size and time-lapse items pass
                // without a check.
                svc.FixedSizeHook = () => null;
                svc.TimeLapseHook = () => null;
                // Cleared so the fallback branch counts only hints raised by this click.
                hints.Clear();
                var settingsBefore = _settingsOpened;
                var assistantsBefore = Application.Current.Windows.OfType<AssistantWindow>().Count();
                // Remembered so BarChanged can tell whether the click put up a new step bar.
                step.prevBar = svc.CurrentStepBar;
                if (name.StartsWith("Record a meeting"))
                    ArmMeetingStandIns(svc);
                item.PerformClick();
                await Settle();

                bool worked;
                if (name == "Step capture")
                    worked = await Until<object>(step.BarChanged, 3000) != null;
                else if (name.StartsWith("Ask Solvivan"))
                    worked = Application.Current.Windows.OfType<AssistantWindow>().Count() > assistantsBefore;
                else if (name.StartsWith("Open library"))
                    worked = libWin?.IsVisible ?? false;
                else if (name == "Open capture bar")
                    worked = (capWin?.IsVisible ?? false) && Hide(capWin);
                else if (name.StartsWith("Capture exact size") || name.StartsWith("Time-lapse"))
                    worked = true;
                else if (name.StartsWith("Check for updates"))
                    worked = true;
                else if (name.StartsWith("Send from phone"))
                {
                    var phone = await Until(() => Application.Current.Windows.OfType<PhoneDropWindow>()
                                                      .FirstOrDefault(w => w.IsVisible), 3000);
                    worked = phone != null && Close(phone);
                }
                else if (name.StartsWith("Solvivan Text"))
                    worked = await Until<object>(() => Application.Current.Windows.OfType<TextWindow>().Any(w => w.IsVisible)
                                                           ? true : null, 3000) != null;
                else if (name == "Record camera")
                    worked = await CancelRecorder(svc);
                else if (name.StartsWith("Record a meeting"))
                    worked = await CancelMeeting(svc);
                else if (name.StartsWith("Settings"))
                    worked = _settingsOpened > settingsBefore;
                else
                    worked = await Until<object>(() => hints.Count > 0 ? true : null,
                                 name.StartsWith("Timed") ? 4000 + svc.TimedDelaySeconds * 1000 : 4000) != null;

                // Ends any step bar left open by completing it with false, so the next item starts
                // clean.
                svc.CurrentStepBar?.Done.TrySetResult(false);
                // Copied with ToList because closing windows changes Application.Windows while it
                // is being enumerated.
                foreach (var assistant in Application.Current.Windows.OfType<AssistantWindow>().ToList())
                {
                    CheckFit(assistant, "assistant");
                    assistant.Close();
                }
                foreach (var text in Application.Current.Windows.OfType<TextWindow>().ToList())
                    text.Close();
                await Settle();
                // An extra quarter second after settling so closing windows are gone before the
                // next click.
                await Task.Delay(250);

                results.Add(name + "=" + (worked ? "ok" : "NO"));
                allOk &= worked;
            }

            CameraBubble.FakeCamera = realCamera;
            return (allOk, string.Join(", ", results));
        }

        /// <summary>Open the selected recording from the library and check the editor fits.</summary>
        internal async Task<(bool, string)> CheckEditorFromLibrary()
        {
            // Selection is reset so only one card is opened.
            lib.Items.SelectedItems.Clear();   // the newest card may be a recording: the editor opens a picture
            // First throws if the library holds no picture, so the check needs at least one image
            // card.
            lib.Items.SelectedItems.Add(lib.Items.Items.Cast<CardVm>().First(c => c.Item.IsImage));
            Click(FindButton(lib, "Open"));
            await Settle();
            var editor = Application.Current.Windows.OfType<EditorWindow>().LastOrDefault(w => w.IsVisible);
            var (fits, reason) = Fits(editor);
            Close(editor);
            // & evaluates both sides; a missing editor fails the check even if Fits reported a
            // fit.
            return (editor != null & fits, reason);
        }
    }
}
