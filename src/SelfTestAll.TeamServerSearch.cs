/*
 * Runs two end-to-end self-test steps and returns their outcomes in the order they ran. A local
 * Run helper reports each step's name, awaits its body and records a pass or fail with a one-line
 * detail. The first step starts a real server process on a loopback port and points the saved AI
 * settings at it. It then shares a captured video, posts a comment and reaction, builds a
 * collection, installs a signed update and checks that a damaged one is refused. The second step
 * drives the library window's ask button and checks the top semantic match and the number of
 * stored embeddings.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Clip.Ai;

namespace Clip;

/// <summary>Exercises the whole user-facing workflow against hidden, real windows — no click is faked,
/// every command runs exactly the way a keyboard shortcut, menu item or button would.</summary>
public static partial class SelfTestAll
{
    /// <summary>Name -> (ok, detail), in the order things run.</summary>
    public static async Task<(string name, bool ok, string detail)[]> RunAsync(
        CaptureService svc, IProgress<string> status)
    {
        var results = new List<(string, bool, string)>();
        var library = svc.Library;

        // Any exception becomes a failed row carrying its message, so one broken step does not
        // stop later ones. Line endings are flattened so each detail stays on one line.
        async Task Run(string name, Func<Task<(bool ok, string detail)>> body)
        {
            status.Report(name);
            try
            {
                var (ok, detail) = await body();
                results.Add((name, ok, detail.ReplaceLineEndings(" ")));
            }
            catch (Exception ex) { results.Add((name, false, ex.Message.ReplaceLineEndings(" "))); }
        }

        // ---- Team server: share page, comments, collections and signed updates against a real local server ----
        await Run("Team server: share, comments, collections, updates", async () =>
        {
            var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "server-dist", "Clip.Server.dll"));
            if (!File.Exists(dll)) return (false, "server-dist not built");
            // Random.Shared.Next(400) gives 0 to 399, so the port falls between 19500 and 19899.
            var port = 19500 + Random.Shared.Next(400);
            // Called on its own, before the self-test has set its folder, the server data goes to the app's data folder.
            var data = Path.Combine(_dir.Length > 0 ? _dir : Library.AppPaths.DataDir, "server-data");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The token part before the colon matches the ServerToken saved further down, so the
            // client's requests are accepted.
            psi.Environment["CLIP_TOKENS"] = "team-token:tester";
            psi.Environment["CLIP_DATA_DIR"] = data;
            psi.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{port}";
            using var server = Process.Start(psi)!;
            try
            {
                using var http = new HttpClient();
                var url = $"http://127.0.0.1:{port}";
                var up = false;
                // This polls the health endpoint up to 150 times with a 200 ms pause between
                // tries, so it waits about 30 seconds plus request time. It stops early if the
                // process exits. Connection errors while the server is not yet listening are
                // swallowed.
                for (var i = 0; i < 150 && !up && !server.HasExited; i++)
                {
                    try { up = (await http.GetAsync(url + "/healthz")).IsSuccessStatusCode; } catch { }
                    if (!up) await Task.Delay(200);
                }
                if (!up) return (false, "server didn't start");

                var ai = AiSettings.Load();
                ai.ServerUrl = url;
                ai.ServerToken = "team-token";
                // Clearing the seen comments makes the comment posted below count as new, which
                // the check expects as 1 on the first call.
                ai.SeenComments.Clear();
                ai.Save();

                // Share a real captured video with captions and chapters beside it.
                var video = library.Search("", 500, "video", null, null, null, null, "newest")
                    .First(v => File.Exists(v.Path)).Path;
                // The video is the newest existing file among up to 500 results. First throws when
                // none exists, which Run records as a failure. The caption text and the chapter
                // title "Details" are what the share page check looks for.
                File.WriteAllText(Path.ChangeExtension(video, ".srt"), "1\n00:00:00,500 --> 00:00:01,500\nHello team\n");
                File.WriteAllText(Share.Collaboration.ChaptersPath(video), "[{\"t\":0,\"title\":\"Start\"},{\"t\":1,\"title\":\"Details\"}]");
                var link = await Share.Collaboration.ShareVideoAsync(video, "Team demo", null, null);
                var page = await http.GetStringAsync(link);
                var pageOk = page.Contains("<track") && page.Contains("Chapters") && page.Contains("Details");
                var vtt = await http.GetStringAsync(link + "/captions.vtt");

                // Comment + reaction, then the new-comment notice fires once.
                var id = link.Split('/').Last();
                var comment = await http.PostAsync(url + "/s/" + id + "/comments",
                    new StringContent("{\"name\":\"Ana\",\"text\":\"Looks great\",\"at\":1.2}", Encoding.UTF8, "application/json"));
                var reaction = await http.PostAsync(url + "/s/" + id + "/react",
                    new StringContent("{\"emoji\":\"🎉\"}", Encoding.UTF8, "application/json"));
                var comments = await http.GetStringAsync(url + "/s/" + id + "/comments");
                // This is called twice on purpose: the expected result is 1 and then 0, showing
                // that a comment is reported only once.
                var firstNotice = await svc.CheckFeedbackAsync();
                var secondNotice = await svc.CheckFeedbackAsync();

                // Collections list the share.
                var collection = await Share.Collaboration.CreateCollectionAsync("Onboarding");
                await Share.Collaboration.AddToCollectionAsync(collection.Id, link);
                var collections = await Share.Collaboration.CollectionsAsync();
                var collectionPage = await http.GetStringAsync(collection.Url);

                // A signed update is found and installed; a damaged one is refused.
                Directory.CreateDirectory(Path.Combine(data, "updates"));
                var zip = Path.Combine(data, "updates", "Solvivan-99.0.0.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("Solvivan.exe").Open()))
                    writer.Write("new build");
                // The using blocks above dispose the archive first, so the hash covers the
                // finished zip.
                var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
                var (signKey, verifyKey) = Setup.UpdateSigning.NewKey();
                // Pointing TestKey at the fresh pair's verify key makes the updater check against
                // this key. The finally block clears it again.
                Setup.UpdateSigning.TestKey = verifyKey;
                File.WriteAllText(Path.Combine(data, "updates", "update.json"),
                    Setup.UpdateSigning.Sign("{\"version\":\"99.0.0\",\"file\":\"Solvivan-99.0.0.zip\",\"sha256\":\"" + sha + "\",\"notes\":\"Test\"}", signKey));
                var found = await Setup.Updater.CheckAsync(url);
                var folder = found == null ? null : await Setup.Updater.DownloadAsync(found, null);
                var updateOk = folder != null && File.ReadAllText(Path.Combine(folder, "Solvivan.exe")) == "new build";

                // This rewrites the manifest with the same key but a hash of 64 zeros that does
                // not match the zip. The download is expected to throw InvalidDataException.
                File.WriteAllText(Path.Combine(data, "updates", "update.json"),
                    Setup.UpdateSigning.Sign("{\"version\":\"99.0.0\",\"file\":\"Solvivan-99.0.0.zip\",\"sha256\":\"" + new string('0', 64) + "\",\"notes\":\"Bad\"}", signKey));
                var damagedRejected = false;
                try
                {
                    // If CheckAsync returned null here, the null-forgiving call would throw an
                    // exception other than InvalidDataException. That escapes to Run as a failure
                    // after the finally block runs.
                    await Setup.Updater.DownloadAsync((await Setup.Updater.CheckAsync(url))!, null);
                }
                catch (InvalidDataException) { damagedRejected = true; }

                // The share part passes only if every server feature answered as expected. That
                // includes exactly one item in the "Onboarding" collection.
                var shareOk = pageOk && vtt.StartsWith("WEBVTT") && comment.IsSuccessStatusCode && reaction.IsSuccessStatusCode
                              && comments.Contains("Looks great") && firstNotice == 1 && secondNotice == 0
                              && collections.Any(x => x.Name == "Onboarding" && x.Items == 1)
                              && collectionPage.Contains("Team demo");
                return (shareOk && updateOk && damagedRejected,
                    $"share page has captions+chapters={pageOk}, comment+reaction stored, new-comment notice={firstNotice} then {secondNotice}, collection page lists the share={collectionPage.Contains("Team demo")}, update 99.0.0 found+verified={updateOk}, damaged update rejected={damagedRejected}");
            }
            finally
            {
                // Kill is wrapped because the process may already have exited. The settings reset
                // runs whether the step passed, failed or threw.
                try { server.Kill(); } catch { }
                var reset = AiSettings.Load();
                reset.ServerUrl = null;
                reset.ServerToken = null;
                reset.Save();
                Setup.UpdateSigning.TestKey = null;
            }
        });

        // ---- Library: semantic search over the embedded captures ----
        await Run("Library semantic search", async () =>
        {
            var lib = svc.ShowLibrary.Invoke();
            lib.Refresh();
            await Settle();
            lib.SearchBox.Text = "declined billing card problem";
            Click(lib.AskBtn);
            // The 15000 limit bounds the wait for LastSemantic. The null-conditional reads below
            // tolerate it still being null.
            await Until<object>(() => lib.LastSemantic, 15000);
            var best = lib.LastSemantic?.FirstOrDefault();
            var embedded = 0;
            using (var cmd = library.Command("SELECT COUNT(*) FROM embeddings"))
                embedded = Convert.ToInt32(cmd.ExecuteScalar());
            // The search box is cleared so later use of the window starts without this query.
            lib.SearchBox.Text = "";
            // A pass needs a top match whose title contains "Billing" in any case, or whose app
            // contains "Acme", and more than 5 embedded captures.
            var ok = best != null
                     && (best.Title.Contains("Billing", StringComparison.OrdinalIgnoreCase) || best.App.Contains("Acme"))
                     && embedded > 5;
            return (ok, $"{embedded} captures embedded; best match: \"{best?.Title}\"");
        });

        return results.ToArray();
    }
}
