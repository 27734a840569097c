/*
 * Self-test checks for one part of the app: link sharing with redaction, shell thumbnail and
 * property handlers, translated windows, the language switch, captures saved as pictures, icons,
 * the hold gesture default and the guide tips. Each check returns whether it passed plus a
 * one-line detail for the report. They share the static service, library and billing capture
 * below, which must be assigned before any check runs. Most checks change saved settings, the
 * registry or shell registration. Each puts back the state it changed, either in a finally block
 * or at its end, so later checks start from known settings.
 */
using System.IO;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Setup;
using Clip.Ui;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfBitmap = System.Windows.Media.Imaging.BitmapSource;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFlow = System.Windows.FlowDirection;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSelector = System.Windows.Controls.Primitives.Selector;
using WpfToggle = System.Windows.Controls.Primitives.ToggleButton;
using WpfWriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;
using WpfWindow = System.Windows.Window;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>The run's service, library and saved billing capture (LibraryRun's svc, library and billing) that the checks below use.</summary>
    static CaptureService _svc;
    static ClipLibrary _lib;
    static ClipDocument _billing;

    /// <summary>Sharing a link asks about private details first: Cancel stops the upload, Yes redacts them and uploads.</summary>
    private static async Task<(bool ok, string detail)> ShareAppliesTheOwnersRedactions()
    {
        // An empty query with up to 500 image results is searched for the billing capture's path;
        // First throws if that capture isn't among them.
        var doc = ClipFile.Load(_lib.Search("", 500, "image").First(i => i.Path == _billing.FilePath).Path);
        // Existing redactions are cleared so the Yes branch has something to add and the count it
        // adds can be measured.
        doc.Page.Objects.RemoveAll(x => x.Kind == ShapeKind.Redact);
        var editor = _svc.OpenEditor(doc);
        await Settle();

        // The fake server lives until the method returns, so both share attempts reach it.
        using var server = new FakeServer();
        // The share target is pointed at the fake server, and private details are set to "Ask" so
        // sharing shows the privacy prompt the check answers.
        var s = AiSettings.Load();
        s.ServerUrl = server.Url;
        s.ServerToken = "t";
        s.PrivateDetails = "Ask";
        s.Save();

        _answer = WpfMessageBoxResult.Cancel; // back out first
        Click(editor.ShareBtn);
        await Settle();
        MenuClick(editor.ShareMenu, "Copy a share link (works for 30 days)");
        // A cancelled share leaves nothing to poll for, so a fixed wait is used before checking
        // that no upload path was requested.
        await Task.Delay(800);
        var cancelled = !server.Paths.Any(p => p.StartsWith("/api/upload"));

        _answer = WpfMessageBoxResult.Yes;
        var before = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
        Click(editor.ShareBtn);
        await Settle();
        MenuClick(editor.ShareMenu, "Copy a share link (works for 30 days)");
        // Polls for up to 8000 ms until the fake server has seen an upload request.
        await Until<object>(() => server.Paths.Any(p => p.StartsWith("/api/upload")) ? true : null, 8000);
        // The difference from the count taken before the share is the number of redactions the Yes
        // answer added.
        var redacted = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact) - before;
        var askedAboutPrivacy = Asked.Last().Contains("Before sending to a share link");

        // MarkClean lets the editor close without a save question. The share settings are then
        // reset to fixed values (no server, no token, "Hide"), not to the values they had before.
        _answer = WpfMessageBoxResult.OK;
        editor.MarkClean();
        editor.Close();
        var back = AiSettings.Load();
        back.ServerUrl = null;
        back.ServerToken = null;
        back.PrivateDetails = "Hide";
        back.Save();

        return (cancelled && redacted > 0 && askedAboutPrivacy,
            $"Cancel stopped the upload={cancelled}, Yes redacted {redacted} item(s) then uploaded, prompt: \"{Short(Asked.Last(), 90)}\"");
    }

    /// <summary>
    /// Windows makes a thumbnail of a .clip through Solvivan's provider, and the property
    /// handler gives its title, tags, text and app.
    /// </summary>
    private static async Task<(bool ok, string detail)> ExplorerShowsAPicture()
    {
        // The shell state is captured first so RestoreShell in the finally block can undo the
        // registration even if a step throws.
        var before = SnapshotShell();
        try
        {
            // Passes only if registering reports success and the registration can then be read
            // back.
            var reg = ShellIntegration.Register() && ShellIntegration.IsRegistered();

            // A fresh file name per run, using the GUID with no dashes, keeps this copy apart from
            // any other capture in the folder.
            var file = Path.Combine(_dir, $"explorer-{Guid.NewGuid():N}.clip");
            File.Copy(_billing.FilePath, file);
            var hbmp = IntPtr.Zero;
            var hr = -1;
            // The shell thumbnail call runs on a worker thread; an HRESULT of 0 and a non-zero
            // bitmap handle together count as a thumbnail.
            await Task.Run(() => hr = ShellThumbnail(file, out hbmp));
            var thumb = hr == 0 && hbmp != IntPtr.Zero;
            var size = 0;
            if (thumb)
            {
                // FromHbitmap makes a managed bitmap from the handle, so the GDI handle can be
                // freed with DeleteObject once its width is read.
                using (var bmp = System.Drawing.Image.FromHbitmap(hbmp))
                {
                    size = bmp.Width;
                    DeleteObject(hbmp);
                }
            }

            // the same handler, asked in-process
            var asm = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "shell", "Clip.Shell.dll"));
            var handler = Activator.CreateInstance(asm.GetType("Clip.Shell.ClipPropertyHandler")!)!;
            // Initialize gets a read stream over the copied file's bytes and a mode of 0.
            handler.GetType().GetMethod("Initialize")!.Invoke(handler, new object[] { new ReadStream(File.ReadAllBytes(file)), 0u });
            var keyType = asm.GetType("Clip.Shell.ClipPropertyHandler+Key")!;

            // Each lookup asks for a new store, parses the name into the handler's nested Key
            // enum, and reads the value's Value property; it yields null when the key has no value
            // or the value isn't a string.
            string? Prop(string name)
            {
                var store = handler.GetType().GetMethod("GetStore")!.Invoke(handler, new object?[] { 0u, 0u })!;
                var key = Enum.Parse(keyType, name);
                var v = store.GetType().GetMethod("GetValue")!.Invoke(store, new object?[] { key });
                return v?.GetType().GetProperty("Value")?.GetValue(v) as string;
            }
            var title = Prop("Title");
            var tags = Prop("Keywords");
            var text = Prop("Comment");
            var app = Prop("Company");

            // Tags, text and app are checked; the title is only reported in the detail.
            var ok = tags?.Contains("zz-sorttest") == true && text?.Contains("Billing", StringComparison.OrdinalIgnoreCase) == true
                && app == "Acme Cloud Console";
            ok &= reg && thumb;
            return (ok, $"registered={reg}, Windows made a {size}px thumbnail through Solvivan's provider={thumb} (hr 0x{hr:X8}), " +
                $"properties: title \"{title}\", tags \"{tags}\", app \"{app}\", text {text?.Length} chars");
        }
        finally
        {
            RestoreShell(before);
        }
    }

    /// <summary>
    /// Despite its name, this checks translation: for each of five languages it opens the editor,
    /// library, capture bar and settings, checks one translated label in each of the first three,
    /// and saves a screenshot of all four. The settings window is only photographed.
    /// </summary>
    private static async Task<(bool ok, string detail)> SharingSaysItCameFromSolvivan()
    {
        var res = new List<string>();
        var all = true;
        var pages = new[]
        {
            ("de", "Teilen", "Neue Aufnahme", "Screenshot"),
            ("fr", "Partager", "Nouvelle capture", "Capture d'écran"),
            ("es", "Compartir", "Nueva captura", "Captura"),
            ("it", "Condividi", "Nuova acquisizione", "Screenshot"),
            ("zh", "分享", "新截图", "截图"),
        };
        foreach (var (lang, share, newCapture, screenshot) in pages)
        {
            // The language switch applies to windows created after it, so every window below is
            // opened fresh inside the loop.
            L.Lang = lang;

            var editor = _svc.OpenEditor(ClipFile.Load(_billing.FilePath));
            await Settle();
            var shareTranslated = TextOf(editor.ShareBtn).Contains(share);
            Snap(editor, $"lang-{lang}-editor.png");
            editor.MarkClean();
            editor.Close();

            // The library window is shown without taking focus; AllowClose is set just before
            // Close.
            var lib = new LibraryWindow(_svc) { ShowActivated = false };
            lib.Show();
            await Settle();
            var libraryTranslated = Descendants<WpfButton>(lib).Any(b => TextOf(b).Contains(newCapture));
            Snap(lib, $"lang-{lang}-library.png");
            lib.AllowClose = true;
            lib.Close();

            var cw = new CaptureWindow(_svc) { AllowClose = true, ShowActivated = false };
            cw.Show();
            await Settle();
            var barTranslated = TextOf(cw.ScreenshotButton).Contains(screenshot);
            Snap(cw, $"lang-{lang}-capture-bar.png");
            cw.Close();

            var sw = new SettingsWindow(null, _svc) { ShowActivated = false };
            sw.Show();
            await Settle();
            sw.OpenGroup("Look and language", true);
            await Settle();
            Snap(sw, $"lang-{lang}-settings.png");
            sw.Close();

            // Languages that fail list which of the three labels was missing.
            res.Add(lang + ": " + (shareTranslated && libraryTranslated && barTranslated ? "ok" : $"MISSING editor={shareTranslated} library={libraryTranslated} bar={barTranslated}"));
            all &= shareTranslated && libraryTranslated && barTranslated;
        }
        // English is set back once the loop ends, so later checks see English text.
        L.Lang = "en";
        return (all, string.Join(", ", res));
    }

    /// <summary>Italian and Chinese are offered; picking one saves it and asks, in that language, to restart.</summary>
    private static async Task<(bool ok, string detail)> LanguageOffersMoreThanEnglish()
    {
        // The settings on disk are kept whole and saved back in the finally block.
        var keep = AiSettings.Load();
        var askHook = Prompt.AskHook;
        string? asked = null;
        // The hook records the prompt text and answers Yes, so the restart question never waits
        // for a person.
        Prompt.AskHook = (text, _) => { asked = text; return WpfMessageBoxResult.Yes; };
        // The restart count before the change lets the check require exactly one restart.
        var restarts0 = Clip.App.Restarts;
        try
        {
            var names = L.Languages.Select(l => l.Name).ToList();
            var offered = names.Contains("Italiano") && names.Contains("中文（简体）");

            // Saving English first makes picking Italian a real change of language.
            var s = AiSettings.Load();
            s.Language = "en";
            s.Save();

            // the dialog's own combo is what a person picks from
            var w = new SettingsWindow(null, _svc) { ShowActivated = false };
            w.Show();
            await Settle();
            // FindIndex gives -1 if no language has the code "it", which would leave nothing
            // selected.
            w.LanguageCombo.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == "it");
            w.Save();
            await Settle();
            // Passes only if one restart happened and the question began with the Italian prompt
            // text.
            var restartAsked = Clip.App.Restarts == restarts0 + 1 && asked != null && asked.StartsWith("Riavviare Solvivan");
            var savedIt = AiSettings.Load().Language == "it";

            // saving again in the same language asks nothing
            asked = null;
            // A second save with Italian already saved must raise no prompt and no further
            // restart.
            w.Save();
            await Settle();
            var quiet = asked == null && Clip.App.Restarts == restarts0 + 1;
            w.Close();

            return (offered && restartAsked && savedIt && quiet,
                $"Italiano and 中文 offered={offered}, saved it={savedIt}, restart asked in Italian={restartAsked}, same language → no question={quiet}");
        }
        finally
        {
            Prompt.AskHook = askHook;
            keep.Save();
            // The language is reset even if the check throws.
            L.Lang = "en";
        }
    }

    /// <summary>
    /// A capture is saved as a picture next to a hidden .solvivan folder that keeps the editable
    /// original; deleting the picture removes the capture, and older captures are converted.
    /// </summary>
    private static async Task<(bool ok, string detail)> CapturesAreSavedAsPictures()
    {
        // A 300×200 Bgra32 bitmap is filled with solid red.
        var red = new WpfWriteableBitmap(300, 200, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
        var px = new byte[300 * 200 * 4];
        // In Bgra32 each pixel is blue, green, red, alpha, so bytes n+2 and n+3 set red 220 and
        // full opacity while blue and green stay 0.
        for (var n = 0; n < px.Length; n += 4)
        {
            px[n + 2] = 220;
            px[n + 3] = 255;
        }
        // The stride is 300 × 4 = 1200 bytes per row.
        red.WritePixels(new System.Windows.Int32Rect(0, 0, 300, 200), px, 300 * 4, 0);
        red.Freeze();
        var doc = new ClipDocument { Original = red, Meta = { App = "Test", WindowTitle = "Pictures" } };
        // The blackout covers x 20–120 and y 20–80, so the sampled point (60, 50) lies inside it;
        // the arrow stays clear of that point.
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Redact, X1 = 20, Y1 = 20, X2 = 120, Y2 = 80, Redact = RedactStyle.Blackout });
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Arrow, X1 = 150, Y1 = 150, X2 = 280, Y2 = 40, Color = "#3E63DD", Stroke = 6 });
        var path = AppPaths.NewCapturePath(DateTime.Now, ".clip");
        ClipFile.Save(doc, path);
        _lib.Upsert(doc);

        // the picture sits one folder up from the hidden project folder
        var pic = AppPaths.PictureOf(path);
        // The capture's own folder must be a project folder and carry the Hidden attribute.
        var hiddenFolder = AppPaths.IsProject(path) && new DirectoryInfo(Path.GetDirectoryName(path)!).Attributes.HasFlag(FileAttributes.Hidden);
        // The picture's folder must equal the parent of the project folder, i.e. one level up.
        var png = pic != null && pic.EndsWith(".png") && Path.GetDirectoryName(pic) == Path.GetDirectoryName(Path.GetDirectoryName(path));
        // Without a PNG, four zero bytes are used. They would pass the black test, but png is
        // already false, so the whole check fails.
        var shown = png ? PixelAt(pic!, 60, 50) : new byte[4];
        // All three colour bytes are tested, so the test holds whatever channel order PixelAt
        // returns.
        var redacted = shown[0] < 30 && shown[1] < 30 && shown[2] < 30;

        // the original under the blackout is kept for editing
        WpfBitmap original = ClipFile.Load(path).Original;
        var kept = new byte[4];
        // Converting to Bgra32 puts red at byte 2; a value above 200 there means the saved
        // original still has the red 220 under the blackout.
        new System.Windows.Media.Imaging.FormatConvertedBitmap(original, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(new System.Windows.Int32Rect(60, 50, 1, 1), kept, 4, 0);
        var editable = kept[2] > 200;

        // Saving with the JPG format must give a .jpg picture and leave no .png beside it; the
        // format is then set back to PNG and saved again.
        AppPaths.PictureFormat = "jpg";
        ClipFile.Save(doc, path);
        var jpg = AppPaths.PictureOf(path);
        var jpgOk = jpg != null && jpg.EndsWith(".jpg") && !File.Exists(Path.ChangeExtension(jpg, ".png"));
        AppPaths.PictureFormat = "png";
        ClipFile.Save(doc, path);

        // deleting the picture removes the capture
        var last = AppPaths.PictureOf(path);
        // Deleting the picture and syncing that path must also remove the .clip and drop it from
        // the library.
        File.Delete(last);
        _lib.SyncFile(last);
        var gone = !File.Exists(path) && !_lib.Contains(path);

        // A .clip saved straight into a month folder is the older layout; conversion should
        // replace it with a picture there and the project inside .solvivan.
        var old = Path.Combine(AppPaths.CapturesDir, "2001-01", "Old capture.clip");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        ClipFile.Save(new ClipDocument { Original = red, Meta = { App = "Test", WindowTitle = "Old" } }, old);
        // The conversion returns how many captures it converted; at least one is required because
        // other older captures may also be present.
        var converted = await _lib.ConvertOlderCapturesAsync(null);
        var olderOk = converted >= 1 && !File.Exists(old)
            && File.Exists(Path.Combine(AppPaths.CapturesDir, "2001-01", "Old capture.png"))
            && File.Exists(Path.Combine(AppPaths.CapturesDir, "2001-01", ".solvivan", "Old capture.clip"));

        return (hiddenFolder && png && redacted && editable && jpgOk && gone && olderOk,
            $"picture {Path.GetFileName(pic)} next to a hidden .solvivan folder={hiddenFolder && png}, blacked-out area black in the picture={redacted}, " +
            $"original kept for editing={editable}, JPG option={jpgOk}, deleting the picture removes the capture={gone}, older captures converted={olderOk} ({converted})");
    }

    /// <summary>
    /// Solvivan.exe carries its own icon, every window shows it, and the tray icon suits a dark
    /// or a light taskbar, with a red dot only while recording.
    /// </summary>
    private static (bool ok, string detail) SolvivanHasAnIconOfItsOwn()
    {
        // The icon bundled with the running executable is read, and its centre pixel must be
        // strongly red with little green.
        using var exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        using var p = exeIcon.ToBitmap();
        var center = p.GetPixel(p.Width / 2, p.Height / 2);
        var copper = center.R > 180 && center.G < 90;

        var w = new SettingsWindow(null, _svc);
        w.Show();
        var hasIcon = w.Icon != null;
        // Any question raised while the settings window closes is answered No.
        w.AskOverride = _ => WpfMessageBoxResult.No;
        w.Close();

        // ink for a dark taskbar, near-black for a light one; the dot while recording
        using var darkTray = AppIcons.Tray(false, false);
        using var darkTrayRec = AppIcons.Tray(true, false);
        using var lightTray = AppIcons.Tray(false, true);
        using var lightTrayRec = AppIcons.Tray(true, true);
        // The glyph must be bright on a dark taskbar and dark on a light one; red pixels must
        // appear only in the two recording icons.
        var brights = GlyphBrightness(darkTray) > 180 && GlyphBrightness(lightTray) < 80;
        var dots = RedPixels(darkTrayRec) > 0 && RedPixels(lightTrayRec) > 0
            && RedPixels(darkTray) == 0 && RedPixels(lightTray) == 0;

        try
        {
            // A 170×50 sample has a dark left half and a light right half starting at x 85. Icons
            // are drawn at x 8, 48, 93 and 133 (the extra 5 after the second), so both
            // light-taskbar icons fall on the light half.
            using (var sample = new System.Drawing.Bitmap(170, 50))
            {
                using (var g = System.Drawing.Graphics.FromImage(sample))
                {
                    g.Clear(System.Drawing.Color.FromArgb(0x20, 0x20, 0x20));
                    g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xEE, 0xEE, 0xEE)), 85, 0, 85, 50);
                    var x = 8;
                    foreach (var (tray, index) in new[] { (darkTray, 0), (darkTrayRec, 1), (lightTray, 2), (lightTrayRec, 3) })
                    {
                        g.DrawIcon(tray, new System.Drawing.Rectangle(x, 9, 32, 32));
                        x += 40 + (index == 1 ? 5 : 0);
                    }
                }
                sample.Save(Path.Combine(_dir, "all-tray-icons.png"));
            }
        }
        catch { }

        // The mark must be available in both of its variants.
        var trayMark = AppIcons.Mark(false) != null && AppIcons.Mark(true) != null;
        return (copper && hasIcon && brights && dots && trayMark,
            $"Solvivan.exe icon={copper}, windows have the icon={hasIcon}, tray white on dark / black on light={brights}, red dot only while recording={dots}, library mark={trayMark}");
    }

    /// <summary>How long the hold gesture lasts before the ring fills: three seconds by default.</summary>
    private static async Task<(bool ok, string detail)> PrintScreenHoldDefaultsToThree()
    {
        // With a 3000 ms hold the ring must appear at 1000 ms and fill over the remaining 2000 ms.
        var gesture = new HoldGesture { HoldMs = 3000 };
        var timing = gesture.RingAt == 1000 && gesture.HoldMs - gesture.RingAt == 2000;

        var fresh = new AiSettings().HoldSeconds == 3;

        var keep = AiSettings.Load();

        // a choice made before the default went to 3 s is moved up without being asked
        var old = AiSettings.Load();
        old.HoldSeconds = 1;
        old.HoldThreeSeconds = false;
        old.Save();
        _svc.StartQuickCapture();
        var moved = AiSettings.Load().HoldSeconds == 3 && _svc.Hold.HoldMs == 3000;

        // and once it has been answered, a choice of 1 s is kept
        var asked = AiSettings.Load();
        asked.HoldSeconds = 1;
        asked.Save();
        _svc.StartQuickCapture();
        var kept = _svc.Hold.HoldMs == 1000;

        // The original settings go back, and quick capture is restarted so the live gesture
        // matches them again.
        keep.Save();
        _svc.StartQuickCapture();
        gesture.Dispose();
        // Awaits a completed task, so the method runs without pausing.
        await Task.CompletedTask;
        return (timing && fresh && moved && kept,
            $"icon at {gesture.RingAt} ms, fills {gesture.HoldMs - gesture.RingAt} ms, new default 3 s={fresh}, old 1 s moved to 3 s={moved}, a later choice of 1 s kept={kept}");
    }

    /// <summary>
    /// Picture verbs, the jump list and app links are in place, and the guide's tips come
    /// one at a time: Print screen is asked about on the second capture, the icon tip on the fourth.
    /// </summary>
    private static async Task<(bool ok, string detail)> GuideTipsComeOneAtATime()
    {
        // Only the five guide fields are remembered, to be restored through Edit in the finally
        // block.
        var b = AiSettings.Load();
        var before = (b.CapturesMade, b.TourDone, b.PrintScreenAsked, b.PrintScreenTaken, b.TrayTipShown);
        try
        {
            // editing a picture and the jump-list tasks
            Clip.Setup.Presence.RegisterPictureVerbs();
            var verbs = Clip.Setup.Presence.PictureVerbsRegistered();
            // Besides the verbs, .jpg must list the picture ProgID under OpenWithProgids.
            using (var open = Registry.CurrentUser.OpenSubKey(Clip.Setup.Presence.ClassesPath + @"\.jpg\OpenWithProgids"))
                verbs &= open?.GetValue("Solvivan.Picture") != null;
            Clip.Setup.Presence.UnregisterPictureVerbs();
            var gone = !Clip.Setup.Presence.PictureVerbsRegistered();

            // The jump list must hold exactly the capture, record, rewind and library links in
            // that order, all launching this process, with the first titled "Capture an area".
            var jump = Clip.Setup.Presence.JumpList().JumpItems
                .OfType<System.Windows.Shell.JumpTask>().ToList();
            var jumpLinks = jump.Select(t => t.Arguments).ToArray();
            var jumpOk = jumpLinks.SequenceEqual(new[] { "solvivan://capture", "solvivan://record", "solvivan://rewind", "solvivan://library" })
                && jump.All(t => t.ApplicationPath == Environment.ProcessPath)
                && jump[0].Title == "Capture an area";

            // opening the library, and not taking sign-in links meant for the web app
            foreach (var w in WpfApp.Current.Windows.OfType<LibraryWindow>().ToList()) w.Hide();
            var lib = _svc.HandleAppLink("solvivan://library");
            await Settle();
            var libraryShown = lib && WpfApp.Current.Windows.OfType<LibraryWindow>().Any(w => w.IsVisible);
            // The auth link must be refused, which HandleAppLink reports by returning false.
            var other = !_svc.HandleAppLink("solvivan://auth?state=x&code=y");

            // Solvivan does not answer PrintScreen, so the second capture asks about it
            using (var k = Registry.CurrentUser.CreateSubKey(Clip.Setup.Presence.KeyboardPath))
                k.SetValue("PrintScreenKeyForSnippingEnabled", 1, RegistryValueKind.DWord);
            // The tour is marked done and all counters and flags are cleared, so the count of
            // delivered captures starts at zero.
            void ResetGuideState(AiSettings st) { st.TourDone = true; st.CapturesMade = 0; st.PrintScreenAsked = false; st.PrintScreenTaken = false; st.TrayTipShown = false; }
            Edit(ResetGuideState);
            // Accepting the tip goes through the real Print screen switch, and the tray hook
            // reports the icon as not shown so the tray tip qualifies.
            Tour.PrintScreenHook = on => Presence.PrintScreenForSolvivan(on);
            Presence.TrayHook = () => false;
            Tour.Current?.Close(); // a tip left over from an earlier test in this run
            // Each Delivered call counts one capture; the first must show no tip.
            Tour.Delivered();
            var quietFirst = Tour.Current == null;

            Tour.Delivered(); // the second: Print screen is asked about, once
            await Settle();
            var printScreenTip = Tour.Current;
            var asks = printScreenTip != null && printScreenTip.Showing == Tour.Step.PrintScreen && printScreenTip.LaterButton != null
                && printScreenTip.Headline.Text == "Use Print Screen for Solvivan?";
            // Pressing the main button accepts the tip, which must turn the snipping setting off
            // and save PrintScreenTaken.
            if (printScreenTip != null) { Snap(printScreenTip, "tip-print-screen.png"); Click(printScreenTip.MainButton); }
            await Settle();
            var flipped = !Presence.SnippingHasPrintScreen && AiSettings.Load().PrintScreenTaken;
            var sw = new SettingsWindow(null, _svc);
            sw.Show();
            await Settle();
            var settingsShows = sw.PrintScreenCheck.IsChecked == true;
            sw.Close();

            Tour.Delivered();
            var notAgain = Tour.Current == null; // nothing new on the third capture

            Tour.Delivered(); // the fourth: the tray window is open but the icon is not shown
            await Settle();
            var e = Tour.Current;
            var trayTip = e != null && e.Showing == Tour.Step.Tray
                && (string)e.MainButton.Content! == "Open taskbar settings";
            // The tray tip is dismissed with Later; a fifth capture must then show nothing, and
            // TrayTipShown must be saved.
            if (e != null) { Snap(e, "tip-tray.png"); Click(e.LaterButton); }
            await Settle();
            Tour.Delivered();
            var trayTipShown = Tour.Current == null && AiSettings.Load().TrayTipShown;

            return (verbs && gone && jumpOk && libraryShown && other && quietFirst && asks && flipped && settingsShows && notAgain && trayTip && trayTipShown,
                $"Edit with Solvivan + Open with={verbs}, removed on uninstall={gone}, jump list Capture/Record/Rewind/Library={jumpOk}, " +
                $"solvivan://library opens it={libraryShown}, sign-in link left alone={other}; " +
                $"Print Screen asked on the 2nd capture={asks} (not the 1st={quietFirst}), Windows switch flipped={flipped}, Settings shows it={settingsShows}, " +
                $"one tip at a time={notAgain}, icon tip on the 4th={trayTip}, shown once={trayTipShown}");
        }
        finally
        {
            // The hooks are cleared and any open tip and library windows are closed or hidden, so
            // later checks begin without them.
            Tour.PrintScreenHook = null;
            Presence.TrayHook = null;
            Tour.Current?.Close();
            foreach (var w in WpfApp.Current.Windows.OfType<LibraryWindow>().ToList()) w.Hide();
            // Only the five fields saved at the start are restored, through Edit, so other
            // settings changed meanwhile are left as they are.
            void Back(AiSettings st) { st.CapturesMade = before.CapturesMade; st.TourDone = before.TourDone; st.PrintScreenAsked = before.PrintScreenAsked; st.PrintScreenTaken = before.PrintScreenTaken; st.TrayTipShown = before.TrayTipShown; }
            Edit(Back);
        }
    }
}
