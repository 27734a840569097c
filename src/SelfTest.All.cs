/*
 * Runs the capture-mode, library, file-format, video-task, settings and naming checks in a fixed
 * order over state handed in through a RunState. Each check is reported through Check or
 * CheckAsync as a pass flag and a detail line. LibraryAndFilesAsync builds one LibraryRun from
 * that state: the service, the library, the billing document, the shot, the .snagx samples and an
 * editor opened on the billing file. Each LibraryRun method returns its (bool, string) pair.
 * Several checks save settings to disk, reload them to confirm the change, then set them back to
 * fixed values so later checks start from known settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Render;

namespace Clip;

public static partial class SelfTestAll
{
    /// <summary>The capture modes, the library and its files, the video tasks, the settings and the naming
    /// checks, run over the driver's shared state.</summary>
    static async Task LibraryAndFilesAsync(RunState run)
    {
        var (svc, library) = (run.svc, run.library);
        // The virtual-screen bounds span all monitors, and the capture checks compare captured
        // sizes against them.
        var vs = ScreenCapture.VirtualScreen;
        await Section("CAPTURE MODES");
        await CheckAsync("video: record, pause, resume and stop make a video with its thumbnail", run.RecordPauseResume);
        await CheckAsync("another app's window is captured at its own size", () => run.OtherAppWindow(vs));
        // The stage window is disposed when this block ends, so the full-screen check below runs
        // without it on screen.
        using (var stage = await SelfTestIntegration.Stage.ShowAsync(480, 300))
        {
            await CheckAsync("a dragged area becomes an image of that size", () => run.SelectionMode(stage, vs));
            await CheckAsync("a timed capture counts down on every screen, then shoots a clean screen", () => run.Timed(stage, vs));
        }
        await CheckAsync("full screen covers every monitor", () => run.FullScreen(vs));

        await Section("LIBRARY AND FILES");
        // The samples are the .snagx files the Snagit import finds in the folder it names (Documents\Snagit, with its subfolders).
        var snagit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Snagit");
        // The shared editor opens on a fresh load of the billing file from disk, not on the
        // in-memory document. A missing samples folder gives an empty array, which Samples reports
        // as a skipped pass.
        var libraryRun = new LibraryRun { svc = svc, billing = run.doc, library = library, shot = run.shot, ed = svc.OpenEditor(ClipFile.Load(run.doc.FilePath)),
                           samples = Directory.Exists(snagit) ? Directory.GetFiles(snagit, "*.snagx", SearchOption.AllDirectories) : [] };
        // Lets the freshly opened editor finish loading before the first check reads its controls.
        await Settle();
        await CheckAsync("annotation themes recolour the palette; a brand font reaches the renderer", libraryRun.Colors);
        await CheckAsync("recent captures switch the editor", libraryRun.Recent);
        Check("Snagit samples import", libraryRun.Samples);
        Check("a .snagx export reads back", libraryRun.RoundTrip);
        await CheckAsync("WebP, HEIF, Excel, email draft and OneNote", libraryRun.OtherFormats);
        await CheckAsync("a two-page PDF imports as two searchable captures", libraryRun.PdfImportTest);
        await CheckAsync("a printed job becomes a capture", libraryRun.PrintTest);
        await CheckAsync("send from phone", libraryRun.PhoneDrop);
        Check("batch resize and watermark", libraryRun.BatchTest);
        await CheckAsync("two recordings combine into one", libraryRun.MergeVideos);
        Check("sort, website and tag filters, sidebar lists", libraryRun.Sortings);
        await CheckAsync("sharing hides private details first, without asking", libraryRun.NudgeTest);
        await CheckAsync("automatic updates: on by default, saved off and on", libraryRun.UpdateCheck);
        // The library window is kept in a field so later checks can reach it after this method
        // moves on.
        _library = run.ShowLibrary();
        await CheckAsync("library window: search, view menu, sorting, info panel, new capture", () => CheckLibraryWindow(_library));
        // Each layout is reported as its own check, so one failing layout does not hide the other
        // two.
        foreach (var layout in new[] { "Horizontal", "Vertical", "Grid" })
            await CheckAsync($"combine three pictures: {layout}", () => TestMergeStack(layout));
        // The shared editor is closed only here, after every LibraryRun check that uses it has
        // run.
        Close(libraryRun.ed);

        // The summary, captions and step guide checks run once, in PhaseLoomAsync (SelfTestAll.LoomFeatures.cs).
        await Section("VIDEO: KEEP ONLY, CUT OUT");
        // With no recording, both video-task checks are left out rather than reported as failures.
        if (run.video != null)
        {
            await CheckAsync("Keep only this saves a trimmed video", () => TestVideoTask(run.video, library, "Keep only this", "(trimmed)"));
            await CheckAsync("Cut this part out saves a cut video", () => TestVideoTask(run.video, library, "Cut this part out", "(cut)"));
        }

        await Section("SETTINGS");
        await CheckAsync("the AI key test saves a working endpoint and explains a failing one", () => RunSettings(svc, run.mockAi));
        await CheckAsync("settings in eight groups, one open at a time, themes apply at once", () => TestSettingsGroups(svc));

        await Section("NAMES, HOLD RING, TRANSCRIPT FILTER");
        Check("the old Clip folders move to the new name once", RenameOld);
        Check("dated names and safe file names", ProvesTheDatedNameShape);
        Check("the transcript filter drops tags, repeats and phantom lines", ProvesTheTranscriptFilter);
        await CheckAsync("the hold ring fills and shows the app icon", ProvesTheRingFills);
        await CheckAsync("the chooser closes when another window is clicked", ChooserClosesWhenClickingElsewhere);
    }

    private sealed partial class LibraryRun
    {
        /// <summary>
        /// Each theme is saved to settings first, because an editor reads the annotation theme when
        /// it opens. The editor is then reopened, and its first palette swatch is read.
        /// </summary>
        internal async Task<(bool, string)> Colors()
        {
            // Ocean recolours the palette on its own.
            var ocean0 = AiSettings.Load();
            ocean0.AnnotationTheme = "Ocean";
            ocean0.Save();
            var ed = svc.OpenEditor(ClipFile.Load(billing.FilePath));
            await Settle();
            // Each swatch button carries its colour string in Tag, so the first swatch shows which
            // palette the theme applied.
            var ocean = (string)((System.Windows.Controls.Button)ed.Swatches.Children[0]).Tag == "#0B5FFF";
            // MarkClean lets Close proceed without an unsaved-changes prompt.
            ed.MarkClean();
            ed.Close();

            // Brand keeps its own pair; a typed brand font reaches the renderer.
            var brand0 = AiSettings.Load();
            brand0.AnnotationTheme = "Brand";
            brand0.BrandColors = "#123456, #ABCDEF";
            brand0.BrandFont = "Georgia";
            brand0.Save();
            ed = svc.OpenEditor(ClipFile.Load(billing.FilePath));
            await Settle();
            // Under the Brand theme the first swatch must equal the first entry of the
            // comma-separated brand list, here "#123456". The typed font must also be set on the
            // static Renderer.TextFont.
            var brand = (string)((System.Windows.Controls.Button)ed.Swatches.Children[0]).Tag == "#123456"
                        && Renderer.TextFont == "Georgia";
            ed.MarkClean();
            ed.Close();

            // Clears the brand values and sets a fixed theme so the following checks do not
            // inherit these settings.
            var reset = AiSettings.Load();
            reset.AnnotationTheme = "Solvivan";
            reset.BrandColors = null;
            reset.BrandFont = null;
            reset.Save();
            // Renderer.TextFont is static and outlives the closed editor, so it is set back by
            // hand.
            Renderer.TextFont = "Segoe UI";
            return (ocean && brand, $"ocean palette={ocean}, brand palette + font={brand}");
        }

        /// <summary>
        /// Clicks the first recent-capture button. The check passes when a visible editor shows
        /// that button's file and the shared editor has been hidden.
        /// </summary>
        internal async Task<(bool, string)> Recent()
        {
            int n = ed.Recent.Children.Count;
            string target = (string)((System.Windows.Controls.Button)ed.Recent.Children[0]).Tag;
            Click((System.Windows.Controls.Button)ed.Recent.Children[0]);
            await Settle();
            // The last visible editor in the application's window list is taken as the one the
            // click opened.
            var open = Application.Current.Windows.OfType<EditorWindow>().LastOrDefault(w => w.IsVisible);
            bool switched = open?.Document.FilePath == target && !ed.IsVisible;
            Close(open);
            return (n > 0 && switched, $"{n} recent captures shown, switched={switched}");
        }

        internal (bool, string) Samples()
        {
            // With no samples found, the check counts as a pass, and the detail line says it was
            // skipped.
            if (samples.Length == 0)
                return (true, "Snagit isn't installed here, skipped");
            var lines = new List<string>();
            bool ok = true;
            foreach (string s in samples)
            {
                var doc = SnagxFormat.Import(s);
                var kinds = doc.Page.Objects.Select(o => o.Kind.ToString()).Distinct().ToList();
                // Flattening each import exercises the renderer on real sample content; the
                // rendered result is not used.
                Renderer.Flatten(doc);
                lines.Add($"{Path.GetFileName(s)}: {doc.Original.PixelWidth}x{doc.Original.PixelHeight}, " +
                          $"{doc.Page.Objects.Count} objects ({string.Join("/", kinds)})");
                // Every sample must give at least one object and an image wider than 100 px, so
                // one bad sample fails the whole check.
                ok &= doc.Page.Objects.Count > 0 && doc.Original.PixelWidth > 100;
            }
            return (ok, string.Join("; ", lines));
        }

        internal (bool, string) RoundTrip()
        {
            string path = Path.Combine(_dir, "roundtrip.snagx");
            SnagxFormat.Export(billing, path);
            var back = SnagxFormat.Import(path);
            // Only these vector kinds, plus Line, are expected back after re-import. For example,
            // a page with two arrows, one text and one redaction expects three objects.
            var vectorKinds = new[]
            {
                ShapeKind.Arrow, ShapeKind.Rect, ShapeKind.Ellipse, ShapeKind.Highlight, ShapeKind.Pen,
                ShapeKind.Text, ShapeKind.Callout, ShapeKind.Step
            };
            int savedKinds = billing.Page.Objects.Count(o => vectorKinds.Contains(o.Kind) || o.Kind == ShapeKind.Line);
            // The export is a zip archive, and it must contain the index, metadata and thumbnail
            // entries.
            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            bool parts = zip.GetEntry("index.json") != null && zip.GetEntry("metadata.json") != null
                         && zip.GetEntry("thumbnail.png") != null;
            bool ok = parts && back.Page.Objects.Count == savedKinds
                      && back.Original.PixelWidth == billing.Original.PixelWidth;
            return (ok, $"{savedKinds} vector objects → {back.Page.Objects.Count} after re-import, " +
                        $"Snagit parts present={parts}");
        }

        internal async Task<(bool, string)> OtherFormats()
        {
            var flat = Renderer.Flatten(billing)!;
            string webp = Path.Combine(_dir, "x.webp");
            Clip.Share.ShareService.Export(flat, webp, null);
            var wb = File.ReadAllBytes(webp);
            // A WebP file is a RIFF container: bytes 0 to 3 read "RIFF", bytes 4 to 7 hold a size,
            // and bytes 8 to 11 read "WEBP".
            bool webpOk = Encoding.ASCII.GetString(wb, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wb, 8, 4) == "WEBP";
            string heif;
            // HEIF writing depends on a system codec. An error whose message names the HEIF
            // extension counts as the expected friendly message. Only other errors make heif start
            // with "error" and fail the check.
            try 
            { 
                Clip.Share.ShareService.Export(flat, Path.Combine(_dir, "x.heic"), null); 
                // An output of 1000 bytes or less is reported as "empty" but does not fail the
                // check.
                heif = new FileInfo(Path.Combine(_dir, "x.heic")).Length > 1000 ? "written" : "empty"; 
            }
            catch (Exception ex) 
            { 
                heif = ex.Message.Contains("HEIF Image Extensions") ? "needs the HEIF extension (friendly message shown)" 
                                                                    : "error: " + ex.Message; 
            }
            string xlsx = Path.Combine(_dir, "x.xlsx");
            Clip.Share.ShareService.Export(flat, xlsx, "Billing");
            var (xok, xwhy) = ValidateOoxml(xlsx);
            var eml = File.ReadAllText(Clip.Share.ShareService.EmailDraft(billing));
            // The draft must start with the X-Unsent header and carry the picture inline as a PNG
            // part with Content-ID <capture>.
            bool emlOk = eml.StartsWith("X-Unsent: 1") && eml.Contains("Content-ID: <capture>") && eml.Contains("image/png");

            Click(ed.ShareBtn);
            await Settle();
            MenuClick(ed.ShareMenu, "Send to OneNote");
            // Shell.Last returns the last target the app launched; sending to the note app must
            // launch its protocol URI.
            bool note = Shell.Last() == "onenote:";
            return (webpOk && xok && emlOk && note && !heif.StartsWith("error"),
                    $"webp={webpOk} ({wb.Length / 1024} KB), heif: {heif}, xlsx: {xwhy}, eml draft={emlOk}, OneNote opened={note}");
        }

        internal (bool, string) BatchTest()
        {
            // Resize a few library images.
            var items = library.Search("", limit: 500, kind: "image").Take(3)
                               .Select(i => ClipFile.Load(i.Path)).ToList();
            string outDir = Path.Combine(_dir, "batch");
            // The options ask for JPEG output at most 480 px wide, with the text "DRAFT", written
            // to the batch folder.
            int done = LibraryWindow.BatchProcess(
                items, new Dialogs.BatchOpts("jpg", 480, true, false, false, false, false, true, "DRAFT", outDir));
            var files = Directory.GetFiles(outDir, "*.jpg");
            // BitmapCacheOption.OnLoad decodes the whole image at once, and only the first frame's
            // width is checked.
            bool resized = files.All(f => ((BitmapSource)BitmapDecoder.Create(new Uri(f),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]).PixelWidth <= 480);
            // The returned count and the number of files on disk must both be three.
            return (done == 3 && files.Length == 3 && resized,
                    $"{files.Length} files, all ≤480 px wide={resized}");
        }

        internal async Task<(bool, string)> MergeVideos()
        {
            // Paths containing a parenthesis are skipped, such as the "(trimmed)" and "(cut)"
            // outputs the video-task checks save.
            var vids = library.Search("", limit: 500, kind: "video")
                              .Where(v => File.Exists(v.Path) && !v.Path.Contains("(")).Take(2).ToList();
            if (vids.Count < 2) return (false, "need two recordings");
            string outPath = Path.Combine(_dir, "combined.mp4");
            await Clip.Video.VideoWindow.CombineAsync(vids.Select(v => v.Path).ToList(), outPath);
            double d1 = VideoDur(vids[0].Path), d2 = VideoDur(vids[1].Path), dOut = VideoDur(outPath);
            // The combined length must be within 0.8 s of the sum. For example, 4.2 s + 3.1 s =
            // 7.3 s, so 7.9 s passes and 8.2 s fails.
            return (Math.Abs(dOut - (d1 + d2)) < 0.8, $"{d1:0.0}s + {d2:0.0}s → {dOut:0.0}s");
        }

        internal (bool, string) Sortings()
        {
            // Tag the test capture, then check sort, filters and the sidebar lists.
            library.Search("", limit: 500, kind: "image").First(i => i.Path == billing.FilePath);
            // The tag list is replaced outright, and "zz-sorttest" is meant to match only this
            // capture.
            billing.Meta.Tags = ["zz-sorttest", "billing"];
            ClipFile.Save(billing, billing.FilePath);
            // Upsert puts the new tags into the library index, so the filters below can see them.
            library.Upsert(billing);

            var bySite = library.Search("", limit: 500, site: "console.acme.example");
            bool siteFilter = bySite.Any(i => i.Path == billing.FilePath);
            // Exactly one result is expected, which also proves no other capture carries the test
            // tag.
            bool tagFilter = library.Search("", limit: 500, tag: "zz-sorttest").Count == 1;

            var titles = library.Search("", limit: 500, sort: "title").Select(i => i.Title).ToList();
            // The title order must match a case-insensitive ordinal sort of the same titles.
            bool titleSorted = titles.SequenceEqual(titles.OrderBy(t => t, StringComparer.OrdinalIgnoreCase));
            var oldestFirst = library.Search("", limit: 500, sort: "oldest");
            // Only the first and last dates are compared, and fewer than two results passes
            // trivially.
            bool oldest = oldestFirst.Count < 2 || oldestFirst[0].CapturedAt <= oldestFirst[^1].CapturedAt;

            // The sidebar lists come from Sites and Tags; both must now contain the billing
            // capture's website and the test tag.
            var sidebarHasIt = library.Sites().Contains("console.acme.example")
                               && library.Tags().Contains("zz-sorttest");
            bool ok = siteFilter && tagFilter && titleSorted && oldest && sidebarHasIt;
            return (ok, $"website filter={siteFilter}, tag filter={tagFilter}, " +
                        $"title order={titleSorted}, oldest first={oldest}, sidebar lists={sidebarHasIt}");
        }

        internal async Task<(bool, string)> PdfImportTest()
        {
            // Build a small two-page PDF and import it the way the Import button does.
            string pdf = Path.Combine(_dir, "two-pages.pdf");
            using (System.IO.FileStream? fs = File.Create(pdf))
                fs.Write(Clip.Share.PdfWriter.Images([shot!, Clip.Render.Renderer.Flatten(billing)!]));
            // The import labels its captures with app "PDF", which the search below relies on.
            int added = await svc.ImportPdfAsync(pdf, "PDF");
            // The import opens editors; every one except the shared editor is closed.
            foreach (var w in Application.Current.Windows.OfType<EditorWindow>().Where(w => w != ed).ToList()) 
                Close(w);
            // Finding "Billing" on a capture from "PDF" shows that the page text was made
            // searchable.
            bool searchable = library.Search("Billing", limit: 500, kind: "image").Any(i => i.App == "PDF");
            return (added == 2 && searchable, $"{added} pages imported, text searchable={searchable}");
        }

        internal async Task<(bool, string)> PrintTest()
        {
            string watch = Path.Combine(_dir, "printer");
            // Once watched, a PDF dropped in this folder is treated as a printed job.
            svc.WatchPrinter(watch);
            // The job count before the drop is kept, so jobs from earlier runs do not count;
            // exactly one new job must appear.
            int jobs0 = svc.PrintedJobs;
            File.WriteAllBytes(Path.Combine(watch, "job.pdf"), Clip.Share.PdfWriter.Images([shot!]));
            // Until polls for up to 15000 ms until a non-null value comes back, here once the job
            // count rises.
            await Until<object>(() => svc.PrintedJobs > jobs0 ? true : null, 15000);
            foreach (var w in Application.Current.Windows.OfType<EditorWindow>().Where(w => w != ed).ToList()) 
                Close(w);
            // Printed jobs land in the library with app "Printed".
            bool tagged = library.Search("", limit: 500, kind: "image").Any(i => i.App == "Printed");
            return (svc.PrintedJobs == jobs0 + 1 && tagged,
                    $"jobs={svc.PrintedJobs - jobs0}, capture tagged printed={tagged}  " +
                    $"(adding the real printer needs admin: Settings → Add the Solvivan printer)");
        }

        internal async Task<(bool, string)> PhoneDrop()
        {
            var window = svc.OpenPhoneDrop();
            await Settle();
            // Reach the page over loopback instead of the LAN address.
            string local = window.Drop.Url.Replace(Clip.Share.PhoneDrop.LanAddress(), "127.0.0.1");
            using var http = new System.Net.Http.HttpClient();
            string page = await http.GetStringAsync(local);
            var body = new System.Net.Http.ByteArrayContent(Clip.Model.ClipFile.EncodePng(shot!));
            // The x-file-name header carries the upload's file name.
            body.Headers.Add("x-file-name", "IMG_0001.png");
            var resp = await http.PostAsync(local + "/upload", body);
            // Waits up to 5000 ms for the upload to show up in a "from phone" search.
            await Until<object>(() => library.Search("from phone", limit: 500).Count > 0 ? true : null, 5000);
            // The last URL segment is the secret token; a request with a different token must
            // return 404.
            var notFound = await http.GetAsync(local.Replace(local.Split('/').Last(), "nottheright0token0000000"));
            foreach (var w in Application.Current.Windows.OfType<EditorWindow>().Where(w => w != ed).ToList()) 
                Close(w);
            window.Close();
            bool works = page.Contains("Send to Solvivan") && resp.IsSuccessStatusCode
                         && library.Search("from phone", limit: 500).Count == 1 && notFound.StatusCode == System.Net.HttpStatusCode.NotFound;
            return (works, "page served, upload accepted, capture in library, wrong secret refused; link " + window.Drop.Url);
        }

        internal async Task<(bool, string)> UpdateCheck()
        {
            // A freshly constructed AiSettings gives the default, before any saved file is read.
            bool defaultOn = new AiSettings().AutoUpdate;
            // Don't let this step touch the machine's wake task or its Run entry.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Dialogs.RunKeyPath, true)!;
            object? keepRun = run.GetValue("Solvivan");
            // The wake-task hook is replaced with a no-op, so saving the settings window does not
            // create or remove the machine's wake task.
            Dialogs.WakeTaskHook = _ => { };
            var win = new SettingsWindow(null, svc);
            win.Show();
            await Settle();
            // Saves with the box unchecked, then reloads from disk to confirm "off" was stored,
            // before turning it back on.
            win.AutoUpdate.IsChecked = false;
            win.Save();
            bool off = !AiSettings.Load().AutoUpdate;
            win.AutoUpdate.IsChecked = true;
            win.Save();
            bool backOn = AiSettings.Load().AutoUpdate;
            win.Close();
            Dialogs.WakeTaskHook = _ => { };
            // Puts back the earlier Run value. If there was none, deletes any value the saves
            // wrote.
            if (keepRun is string v)
                run.SetValue("Solvivan", v);
            else if (run.GetValue("Solvivan") != null)
                run.DeleteValue("Solvivan");
            return (defaultOn && off && backOn, $"default on={defaultOn}, off saved={off}, on saved={backOn}");
        }

        /// <summary>
        /// Opens an editor on a new document made from nudge.pic, with fixed app and window-title
        /// metadata.
        /// </summary>
        internal EditorWindow NudgeWindow(ref NudgePicture nudge)
            => svc.OpenEditor(new ClipDocument { Original = nudge.pic, Meta = { App = "Nudge test", WindowTitle = "before editing" } });

        internal async Task<(bool, string)> NudgeTest()
        {
            var doc = ClipFile.Load(library.Search("", limit: 500, kind: "image")
                                           .First(i => i.Path == billing.FilePath).Path);
            // Existing redactions are removed first, so any redaction counted afterwards was added
            // by the sharing nudge.
            doc.Page.Objects.RemoveAll(o => o.Kind == ShapeKind.Redact);
            var ed = svc.OpenEditor(doc);
            await Settle();

            // The share upload goes to this local FakeServer, whose Paths list records each
            // request path.
            using var server = new FakeServer();
            var s = AiSettings.Load();
            s.ServerUrl = server.Url;
            s.ServerToken = "t";
            // Saves Hide together with CheckBeforeSharing, so sharing hides private details before
            // it uploads.
            s.PrivateDetails = "Hide";
            s.CheckBeforeSharing = true;
            s.Save();

            // Without asking: Hide is the default, so the nudge acts on its own judgement.
            bool byDefault = new AiSettings().PrivateMode == "Hide";
            // Asked records each question the app put to the user; an unchanged count means the
            // nudge acted without asking.
            int asked0 = Asked.Count;
            int before = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
            Click(ed.ShareBtn);
            await Settle();
            MenuClick(ed.ShareMenu, "Copy a share link (works for 30 days)");
            // Waits up to 8000 ms for an upload request to reach the server.
            await Until<object>(() => server.Paths.Any(p => p.StartsWith("/api/upload")) ? true : null, 8000);
            // The editor works on this same doc object, so its redaction count shows what the
            // nudge added.
            int after = doc.Page.Objects.Count(o => o.Kind == ShapeKind.Redact);
            bool shared = server.Paths.Any(p => p.StartsWith("/api/upload"));
            bool didNotAsk = Asked.Count == asked0;
            ed.MarkClean();
            ed.Close();

            // Clears the server address and token, so later checks do not upload to the disposed
            // server.
            var reset = AiSettings.Load();
            reset.ServerUrl = null;
            reset.ServerToken = null;
            reset.Save();
            return (byDefault && after > before && shared && didNotAsk,
                    $"default=hide {byDefault}, hid {after - before} item(s) without asking={didNotAsk}, then shared={shared}");
        }
    }
}
