/*
 * Runs the self-test's later groups of checks in a fixed order: news, updates, account and links,
 * capture modes, editor, and the hold gesture. Each section sets the static hooks, settings, keys
 * or windows its checks read before they run, and puts them back in a finally block. The update
 * section starts the separately built server as a child process on a random local port. It polls
 * that server's health endpoint, then checks signatures against a freshly made key pair.
 * NewLibraryRun hands the run's service, library, document and shot to sections that work with the
 * library.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clip.Ai;
using Clip.Capture;
using Clip.Library;
using Clip.Model;
using Clip.Setup;

namespace Clip;

/// <summary>The driver's later sections: news and updates, the account and links,
/// capture modes, the editor's names/presets/save-as/zoom and the hold gesture. Each builds the state its
/// bodies read.</summary>
public static partial class SelfTestAll
{
    /// <summary>
    /// Each await finishes a whole section, cleanup included, before the next begins. A static hook
    /// one section sets is therefore already reset when the next section installs its own.
    /// </summary>
    static async Task LaterSections(RunState run)
    {
        await NewsSection();
        await UpdateSection(run);
        await AccountRun.RunSection(run);
        await Ctx.RunModes(run);
        await EditorSession.RunNames(run);
        await HoldScene.RunSection(run);
    }

    /// <summary>
    /// A new LibraryRun on every call, filled from the run's svc, library, shot, and doc as
    /// billing.
    /// </summary>
    static LibraryRun NewLibraryRun(RunState run) => new() { svc = run.svc, library = run.library, billing = run.doc, shot = run.shot };

    /// <summary>Signed news: which notice is chosen, and which keys may sign it.</summary>
    static async Task NewsSection()
    {
        await Section("NEWS");
        // Two pairs: the news key the checks expect, and a stranger's key whose signatures must be
        // refused.
        var (newsPrivateKey, newsPublicKey) = UpdateSigning.NewKey();
        var (strangerPriv, _) = UpdateSigning.NewKey();
        var news = new NewsRun
        {
            promo = new { id = "pro-launch", title = "Meet Solvivan Pro", body = "Longer recordings and team links.", url = "https://vendor.example/pro" },
            renew = new { id = "renew-3d", title = "Your plan renews in 3 days", kind = "important", url = "https://vendor.example/account" },
            newsPrivateKey = newsPrivateKey,
        };
        // The public half becomes the verifier's test key only for the two checks below. The
        // finally clears it even if a check throws.
        NewsSigning.TestKey = newsPublicKey;
        try
        {
            await CheckAsync("news: important first, offers once a week and only while tips are on", news.NewsChoice);
            await CheckAsync("news is only taken when signed with the news key", () => Ctx.NewsNeedsSignatureAsync(news.promo, newsPrivateKey, strangerPriv));
        }
        finally { NewsSigning.TestKey = null; }
        // Runs after TestKey is back to null, so it checks the normal key setup and not the pair
        // made above.
        await CheckAsync("the news key signs news only, not updates", () => Ctx.StudioKeySignsNewsOnlyAsync(news.promo));
    }

    /// <summary>Signed updates from the team server (server-dist/Clip.Server.dll): signatures, rollout,
    /// quiet install, reminders and remove orders.</summary>
    static async Task UpdateSection(RunState run)
    {
        await Section("UPDATES");
        // The server assembly is looked for one folder above the base directory. Without it the
        // section records a failure and returns before creating or starting anything.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "server-dist", "Clip.Server.dll"));
        if (!File.Exists(dll)) { Fail("updates", "server-dist not built"); return; }
        var data = Path.Combine(_dir, "update-server");
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        // The new build: a zip holding Solvivan.exe, published beside the manifest with its checksum.
        var zip = Path.Combine(data, "updates", "Solvivan-99.1.0.zip");
        // ZipArchiveMode.Create needs a new file, so a zip left by an earlier run is removed
        // first.
        File.Delete(zip);
        // The using blocks close the archive before the zip is hashed and served.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("Solvivan.exe").Open()))
            w.Write("new build");
        var (priv, pub) = UpdateSigning.NewKey();
        var (strangerPriv, _) = UpdateSigning.NewKey();
        // 19500 plus 0 to 399 gives a port from 19500 to 19899.
        var port = 19500 + Random.Shared.Next(400);
        // zipSha256 is the lowercase hex SHA-256 of the finished zip, the checksum the feed
        // publishes beside the manifest.
        var feed = new UpdateFeed
        {
            zipSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant(),
            dataDir = data, url = $"http://127.0.0.1:{port}", signingKey = priv, strangerKey = strangerPriv, libraryRun = NewLibraryRun(run),
        };
        var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\"") { UseShellExecute = false, CreateNoWindow = true };
        // The server takes its accepted token, its data folder and its listen address from these
        // variables. CLIP_DATA_DIR points it at the folder holding the zip, and ASPNETCORE_URLS
        // makes it listen on feed.url.
        psi.Environment["CLIP_TOKENS"] = "team-token:tester";
        psi.Environment["CLIP_DATA_DIR"] = data;
        psi.Environment["ASPNETCORE_URLS"] = feed.url;
        using var server = Process.Start(psi)!;
        // The earlier key is kept and restored in finally, rather than set to null as in the news
        // section.
        var keepKey = UpdateSigning.TestKey;
        UpdateSigning.TestKey = pub;
        try
        {
            using var http = new HttpClient();
            // Polls /healthz at most 150 times, 200 ms apart (about 30 s). It stops early when the
            // server answers with success or its process exits. A refused connection throws and
            // simply counts as not up yet.
            for (var i = 0; i < 150 && !feed.serverUp && !server.HasExited; i++)
            {
                try { feed.serverUp = (await http.GetAsync(feed.url + "/healthz")).IsSuccessStatusCode; } catch { }
                if (!feed.serverUp) await Task.Delay(200);
            }
            // While TestKey holds the fresh public key, only updates signed with priv verify.
            await CheckAsync("only a signed update is offered", feed.SignatureCheck);
            await CheckAsync("a staged rollout offers the update by this PC's place", feed.RolloutCheck);
            // The updater is disposed when the try block ends, before the finally clears its
            // static hooks.
            using var updater = new AutoUpdater(run.svc);
            var auto = new AutoUpdateRun { updater = updater, feed = feed };
            await CheckAsync("auto-update downloads quietly and installs when the PC is idle", auto.AutoInstall);
            await CheckAsync("a new version is announced once, then again a week later", auto.Reminder);
            await CheckAsync("only a signed remove order is followed", auto.RemoteRemove);
        }
        finally
        {
            // Restores the key and clears the updater's static hooks so later sections see the
            // normal behaviour. It then kills the server if it still runs; the using disposes the
            // Process object afterwards.
            UpdateSigning.TestKey = keepKey;
            AutoUpdater.ApplyHook = null;
            AutoUpdater.RemoveHook = null;
            AutoUpdater.IdleOverride = null;
            if (!server.HasExited) server.Kill();
        }
    }

    private sealed partial class AccountRun
    {
        /// <summary>The account against the local cloud stand-in: sign-in, links, an unreachable server,
        /// sign-out everywhere and the weekly sign-in nudge.</summary>
        internal static async Task RunSection(RunState run)
        {
            await Section("ACCOUNT AND LINKS");
            using var sb = new MockSupabase();
            // keepFirstRun holds the saved FirstRunAt from before any check changes settings.
            var acct = new AccountRun { sb = sb, keepFirstRun = AiSettings.Load().FirstRunAt, libraryRun = NewLibraryRun(run) };
            // Sign-in takes its token from the account run's picker. The null-forgiving operator
            // assumes the picker returns one.
            MicrosoftSignIn.TokenHook = async () => (await acct.Picker())!;
            // Settings are pointed at the local server before the first check. The finally runs
            // Reset to undo this.
            Edit(acct.PointAtMock);
            try
            {
                await CheckAsync("sign in with Microsoft: the picker, the session and Settings", acct.AccountSignInAsync);
                await CheckAsync("a shared video takes its summary and captions and hides private details", () => VideoSummaryWithSharing(sb));
                await CheckAsync("an uploaded clip's watch page: captions, preview, poster and link options", acct.WatchPage);
                await CheckAsync("a picture shared as a link: uploaded without the email, listed and stopped in Settings", () => LinkSharing(sb, run.svc, run.shot));
                await LinksLastCheckAsync(sb);
                await CheckAsync("an unreachable account server leaves the user signed in", acct.ServerDown);
                await CheckAsync("a rename reaches the app, and ending the sessions signs out here", acct.RenameAndSignOut);
                await CheckAsync("once a week the sign-in card holds a new editor", acct.AccountWaitAndNudgeAsync);
            }
            finally
            {
                MicrosoftSignIn.TokenHook = null;
                Edit(acct.Reset);
            }
        }
    }

    sealed partial class Ctx
    {
        /// <summary>Capture modes over a test stage; the selection hook answers with <see cref="next"/> and keeps the hint.</summary>
        internal static async Task RunModes(RunState run)
        {
            await Section("CAPTURE MODES: AREAS, CURSOR, TIME-LAPSE, ALL-IN-ONE");
            // A 640×400 test stage the capture checks work over; it is disposed when the section
            // ends.
            using var stage = await SelfTestIntegration.Stage.ShowAsync(640, 400);
            // vs holds the virtual screen bounds at this moment, and cw the capture window the run
            // shows.
            var ctx = new Ctx { svc = run.svc, library = run.library, vs = ScreenCapture.VirtualScreen, cw = run.ShowCapture() };
            var keep = run.svc.SelectHook;
            // Every selection request is answered with ctx.next, which a check sets before it
            // starts a capture. The hint passed in is kept in lastHint so the check can read it.
            // The earlier hook comes back in finally.
            run.svc.SelectHook = (_, _, hint) => { ctx.lastHint = hint; return ctx.next; };
            try
            {
                await CheckAsync("AI tightening shortens the silences of a recording", ctx.TighteningAsync);
                await CheckAsync("multi-area: one picture, transparent between the areas", () => ctx.MultiAreaAsync(stage));
                await CheckAsync("fixed size: the overlay asks for the frame and the picture has that size", () => ctx.FixedSizeStillWorksAsync(stage));
                await CheckAsync("the mouse cursor is in the picture as an object of its own", () => ctx.CursorOverlayAsync(stage));
                await CheckAsync("a time-lapse adds its frames and a GIF to the library", () => ctx.TimeLapseToGifAsync(stage));
                await CheckAsync("a shadow reaches the capture, and Reset brings the setup back", () => ShadowThenReset(ctx, stage));
                await CheckAsync("All-in-One answered with Image opens the area in the editor", () => AllInOneImage(ctx, stage));
                await CheckAsync("All-in-One answered with GIF records one GIF", () => AllInOneGif(ctx, stage));
                await CheckAsync("Record Area goes to the library with audio off and Screen Draw on", () => RecordArea(ctx, stage));
            }
            finally { run.svc.SelectHook = keep; }
        }
    }

    sealed partial class EditorSession
    {
        /// <summary>The editor over a 2400×1500 document with an arrow, beside the capture bar.</summary>
        internal static async Task RunNames(RunState run)
        {
            await Section("EDITOR: NAMES, PRESETS, SAVE AS, ZOOM");
            // A 2400×1500 white page with one arrow from (300,300) to (1200,800). It is saved to a
            // new capture path and upserted, so the library lists it before the editor opens on
            // it.
            var big = new ClipDocument { Original = Solid(2400, 1500, Colors.White) };
            big.Page.Objects.Add(new Annotation { Kind = ShapeKind.Arrow, X1 = 300, Y1 = 300, X2 = 1200, Y2 = 800 });
            ClipFile.Save(big, AppPaths.NewCapturePath(big.Meta.CapturedAt));
            run.library.Upsert(big);
            var es = new EditorSession { svc = run.svc, library = run.library, billing = run.doc, cw = run.ShowCapture(), editor = run.svc.OpenEditor(big) };
            // Lets the editor finish loading and layout before its buttons are inspected.
            await Settle();
            await CheckAsync("every icon button in the editor has a name, and buttons show a focus ring", es.CheckNames);
            await CheckAsync("a preset fires from its hotkey and shows in the library", es.PresetRoundTrip);
            await CheckAsync("Save as writes the file, remembers the place and type; cancel keeps the editor", es.SaveAsRoundTrip);
            await CheckAsync("auto zoom follows the clicks in the exported video", es.ZoomEffect);
        }
    }

    sealed partial class HoldScene
    {
        /// <summary>Press and hold over a topmost test window with one big button.</summary>
        internal static async Task RunSection(RunState run)
        {
            await Section("HOLD TO CAPTURE");
            // The setting is turned on before StartQuickCapture, so the listener starts with
            // hold-to-capture enabled.
            Edit(s => s.HoldToCapture = true);
            run.svc.StartQuickCapture();   // the press-and-hold listener, as the start runs it
            var h = new HoldScene { svc = run.svc, library = run.library };
            // The button's face is red: a picture held over it shows red, whatever colour it turns to later.
            h.bg = new Border { Background = new SolidColorBrush(Color.FromRgb(220, 40, 50)) };
            // Zero padding and stretched content make the red border fill the whole button face.
            h.btn = new Button { Content = h.bg, Width = 240, Height = 100, Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
            h.btn.Click += h.OnButtonClick;
            h.win = new Window { Title = "Solvivan hold test", Width = 640, Height = 420, Left = 240, Top = 200, Topmost = true, ShowInTaskbar = false, Content = h.btn };
            // On-top windows left by earlier checks would catch the presses.
            var strays = Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible && w.Topmost).ToList();
            // Hidden windows are listed by title in h.strays and shown again in finally.
            foreach (var w in strays) w.Hide();
            h.strays = string.Join(", ", strays.Select(w => w.Title));
            h.win.Show();
            await Settle(300);
            // Titles of every window still visible after settling, kept on the scene so the checks
            // can report them.
            h.allVisible = string.Join(", ", Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible).Select(w => w.Title));
            // The button's centre in screen pixels. At 240×100 that is (120, 50) inside the
            // button, converted to screen coordinates and truncated to whole pixels for pointer
            // input.
            var c = h.btn.PointToScreen(new Point(h.btn.ActualWidth / 2, h.btn.ActualHeight / 2));
            (h.cx, h.cy) = ((int)c.X, (int)c.Y);
            try
            {
                // First, while no press has reached the button yet.
                await CheckAsync("a held picture shows at once and the button is not clicked", () => h.HoldPreview(h.win));
                await CheckAsync("a click, a short hold and a moved press start nothing", h.MovedPress);
                await CheckAsync("editors open one after another", h.OpenEditors);
                await CheckAsync("over an excluded app a hold starts nothing", h.ExcludedApp);
                await CheckAsync("empty space takes the quick hold, buttons and title bars the full one", h.TitleBarAndTiming);
                await CheckAsync("the chooser puts the picture up at once; Rewind closes with its video", () => h.Smooth(h.win));
                await CheckAsync("a right-click cancels the chooser and the Record bar", () => h.RightClickCancels(h.win));
                await CheckAsync("the tour: Try it now, then Got it after a hold", h.OverlayTour);
                await CheckAsync("the chooser opens by the pointer and stays on screen", h.ChooserPlacement);
                await CheckAsync("the hold preview sits in the corner", h.HoldPreviewCorner);
                await CheckAsync("the hold bar and its cards driven like a user", h.RunCore);
                await CheckAsync("Last: the last seconds are saved and the memory keeps running", () => SaveAndKeepRecordingAsync(run, h.bg, h.cx, h.cy));
                await CheckAsync("the tray's Rewind saves the last seconds", () => TrayOptionTest(run, h.cx, h.cy));
            }
            finally
            {
                // The test window closes first, then the hidden windows come back.
                h.win.Close();
                foreach (var w in strays) w.Show();
            }
        }
    }
}
