/*
 * Self-test cases for news selection, signed update manifests, staged rollout, automatic updates
 * with an idle-time restart, remote removal, account refresh and sign-out, and the shared-link
 * watch page. Small helper classes carry each case's state. UpdateFeed writes manifests into the
 * data directory, and the updater reads them back through url. AutoUpdateRun reuses that feed and
 * counts notices on the library run's service. AccountRun drives a MockSupabase. Each case returns
 * a pass flag with a detail string built from its sub-checks, and several cases change saved
 * settings, static hooks or the published manifest and then set them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Clip.Ai;
using Clip.Recording;
using Clip.Setup;
using Clip.Share;

namespace Clip;

/// <summary>
/// Self-tests for signed updates, staged-rollout buckets, news notices, Auto-update — download, verify, restart when idle — and the account and shared-link checks.
/// </summary>
public static partial class SelfTestAll
{
    private sealed partial class NewsRun
    {
        /// <summary>
        /// Calls NewsService.Choose repeatedly against one AiSettings, changing the seen ids, the
        /// last-shown time and the tips switch between calls, so each boolean isolates one
        /// selection rule; order matters because each step builds on the state the previous step
        /// left.
        /// </summary>
        internal async Task<(bool Ok, string Detail)> NewsChoice()
        {
            var now = DateTime.UtcNow;
            // The items go through a real sign-and-parse round trip with newsPrivateKey, so Parse
            // must accept that signature for any choice to be made.
            var items = NewsService.Parse(UpdateSigning.Sign(NewsJson(new object[] { promo, renew }), newsPrivateKey));
            // A first run 40 days ago makes this a long-standing user, outside the 7-day window
            // the welcome item uses below.
            var st = new AiSettings { FirstRunAt = now.AddDays(-40) };
            bool importantFirst = NewsService.Choose(items, st, now)?.Id == "renew-3d";
            st.NewsSeen = ["renew-3d"];
            // With "renew-3d" marked seen, the promo is the only candidate left.
            bool thenPromo = NewsService.Choose(items, st, now)?.Id == "pro-launch";
            st.NewsLastShownAt = now.AddDays(-2);
            // Shown two days ago is inside the one-week gap, so no item is expected.
            bool weekly = NewsService.Choose(items, st, now) == null;
            st.NewsLastShownAt = now.AddDays(-8);
            st.NewsTips = false;
            // Eight days clears the weekly gap, so a null here can come only from NewsTips being
            // off.
            bool switchOff = NewsService.Choose(items, st, now) == null;
            st.NewsTips = true;
            st.NewsSeen = [];
            st.NewsLastShownAt = now.AddDays(-1);
            // Tips back on and nothing seen, but last shown one day ago; the important item is
            // still expected despite the weekly gap.
            bool importantIgnoresWeek = NewsService.Choose(items, st, now)?.Id == "renew-3d";
            // Each of these five items fails exactly one filter: Until yesterday, From tomorrow,
            // MinVersion 9.0.0, the 7-day new-user window (the veteran is at 40 days) and a plain
            // http Url.
            var expired = new NewsItem { Id = "old", Title = "Old", Until = now.AddDays(-1) };
            var future = new NewsItem { Id = "soon", Title = "Soon", From = now.AddDays(1) };
            var newer = new NewsItem { Id = "v9", Title = "For 9.0+", MinVersion = "9.0.0" };
            var welcome = new NewsItem { Id = "welcome", Title = "Welcome", NewWithinDays = 7 };
            var http = new NewsItem { Id = "http", Title = "Plain http", Url = "http://example.com" };
            var veteran = new AiSettings { FirstRunAt = now.AddDays(-40) };
            bool filtered = NewsService.Choose([expired, future, newer, welcome, http], veteran, now) == null;
            var newcomer = new AiSettings();
            newcomer.FirstRunAt = now.AddDays(-2);
            // Two days since first run is inside the welcome item's 7-day window.
            bool newUserGets = NewsService.Choose([welcome], newcomer, now)?.Id == "welcome";
            // Nothing here is asynchronous; this await only satisfies the async signature.
            await Task.CompletedTask;
            return (importantFirst && thenPromo && weekly && switchOff && importantIgnoresWeek && filtered && newUserGets,
                $"important first={importantFirst}, then the offer={thenPromo}, one a week={weekly}, Settings off={switchOff}, important ignores the week={importantIgnoresWeek}, expired/future/version/new-user/http filtered={filtered}, new user gets welcome={newUserGets}");
        }

        internal Task<string> SignedPromo()
        {
            // A signed feed holding only the promo, for callers that need a valid single-item
            // feed.
            return Task.FromResult(UpdateSigning.Sign(NewsJson(new object[] { promo }), newsPrivateKey));
        }
    }

    /// <summary>
    /// Publish overwrites updates/update.json under dataDir, and each check reads it back through
    /// Updater.CheckAsync(url); zipSha256 is the hash placed in every manifest, and strangerKey and
    /// signingKey are the wrong and right signers.
    /// </summary>
    private sealed class UpdateFeed
    {
        public string zipSha256;
        public string dataDir;
        public bool serverUp;
        public string url;
        public string strangerKey;
        public string signingKey;
        public LibraryRun libraryRun;
        internal async Task<(bool Ok, string Detail)> SignatureCheck()
        {
            // Without the server every check would fail on the network and the signature results
            // would mean nothing.
            if (!serverUp) return (false, "server didn't start");
            Publish(Manifest());
            var unsignedOffer = await Updater.CheckAsync(url);
            // LastProblem is read straight after each check so the detail string explains why that
            // particular offer was dropped.
            var reason1 = Updater.LastProblem;
            Publish(UpdateSigning.Sign(Manifest(""), strangerKey));
            var unknownSigner = await Updater.CheckAsync(url);
            var reason2 = Updater.LastProblem;
            var signed = UpdateSigning.Sign(Manifest(""), signingKey);
            // Swaps the manifest's UTF-8 Base64 inside the signed body for one whose sha256 is 64
            // 'A's, so the payload changes while the signature stays the same and the check must
            // refuse it; the swap only has an effect if the signed body carries the manifest in
            // that Base64 form.
            Publish(signed.Replace(
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Manifest(""))),
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Manifest("").Replace(zipSha256, new string('A', 64))))));
            var tamperedOut = await Updater.CheckAsync(url);
            // Republishing the untouched signed manifest both proves it is accepted and leaves the
            // feed valid for later tests.
            Publish(signed);
            var realOne = await Updater.CheckAsync(url);
            // Passes only if at least one trusted publisher key is built into UpdateSigning.
            bool withKey = UpdateSigning.TrustedKeys.Length > 0;
            bool ok = unsignedOffer == null && unknownSigner == null && tamperedOut == null
                      && realOne?.Version == "99.1.0" && withKey;
            return (ok, $"unsigned ignored={unsignedOffer == null} ({reason1}), other key ignored={unknownSigner == null} ({reason2}), edited ignored={tamperedOut == null}, signed found={realOne?.Version}, publisher key built in={withKey}");
        }

        internal string Manifest(string extra = "")
        {
            // extra goes just before the closing brace and so must start with a comma:
            // ",\"rollout\":0" yields ...,"notes":"Faster","rollout":0}.
            return $"{{\"version\":\"99.1.0\",\"file\":\"Solvivan-99.1.0.zip\",\"sha256\":\"{zipSha256}\",\"notes\":\"Faster\"{extra}}}";
        }

        internal void Publish(string body)
        {
            File.WriteAllText(Path.Combine(dataDir, "updates", "update.json"), body);
        }

        internal async Task<(bool Ok, string Detail)> RolloutCheck()
        {
            // Each bucket is stable for one device.
            int bucket = Updater.Bucket;
            // Reading Bucket twice checks that the device's place does not change between reads.
            int again = Updater.Bucket;
            Publish(UpdateSigning.Sign(Manifest(",\"rollout\":0"), signingKey));
            var none = await Updater.CheckAsync(url);
            // Rollout set one above this device's bucket, e.g. bucket 42 gives rollout 43, is
            // expected to include the device, while rollout 0 above is expected to exclude every
            // device.
            Publish(UpdateSigning.Sign(Manifest($",\"rollout\":{bucket + 1}"), signingKey));
            var bucket1 = await Updater.CheckAsync(url);
            // Restores an unrestricted signed manifest so later tests are offered the update.
            Publish(UpdateSigning.Sign(Manifest(""), signingKey));
            bool ok = none == null && bucket1 != null && bucket == again;
            return (ok, $"place {bucket}/100 (same twice={bucket == again}), 0% offered={none != null}, {bucket + 1}% offered={bucket1 != null}");
        }
    }

    private sealed class AutoUpdateRun
    {
        public AutoUpdater updater;
        public UpdateFeed feed;
        internal async Task<(bool Ok, string Detail)> AutoInstall()
        {
            // AutoUpdate is saved as on before checking, so the check is expected to download and
            // report "downloaded" rather than remind.
            var cfg = AiSettings.Load();
            cfg.AutoUpdate = true;
            cfg.Save();
            // Baseline notice count; a silent automatic download must leave it unchanged.
            int notices = feed.libraryRun.svc.Notices;
            string stagedOnCheck = await updater.CheckAsync(feed.url);
            // The staged folder must hold the unpacked Solvivan.exe with the feed's "new build"
            // contents.
            bool staged = updater.Staged != null
                          && File.ReadAllText(Path.Combine(updater.Staged, "Solvivan.exe")) == "new build";
            var applied = new List<string>();
            // ApplyHook records the restart arguments instead of restarting the app.
            AutoUpdater.ApplyHook = (_, args) => applied.Add(args);
            AutoUpdater.IdleOverride = TimeSpan.FromSeconds(5);
            // With a 5-second IdleOverride the test expects ApplyIfIdle to hold back.
            bool barred = !updater.ApplyIfIdle();
            // An off-screen window at Left -3000 that is not activated, so it counts as an open
            // window without taking focus.
            var blocker = new Window { Width = 200, Height = 100, ShowActivated = false, Left = -3000 };
            blocker.Show();
            // With a one-hour IdleOverride the test expects only the open window to block, and
            // whatBlocks names it.
            AutoUpdater.IdleOverride = TimeSpan.FromHours(1);
            bool quiet = updater.QuietMoment(out string whatBlocks);
            blocker.Close();
            // Every other visible window, except capture windows and the library window, is hidden
            // so nothing blocks the install, then shown again right after.
            var shown = System.Windows.Application.Current.Windows.OfType<Window>()
                        .Where(w => w.IsVisible && w is not CaptureWindow
                                    && w.GetType().Name != "LibraryWindow").ToList();
            foreach (var w in shown)
                w.Hide();
            bool installed = updater.ApplyIfIdle();
            foreach (var w in shown)
                w.Show();
            // Exactly one restart is expected, and its arguments must contain "--background".
            bool ok = stagedOnCheck == "downloaded" && staged && feed.libraryRun.svc.Notices == notices
                      && barred && !quiet && installed
                      && applied.Count == 1 && applied[0].Contains("--background");
            return (ok, $"{stagedOnCheck}, unpacked+verified={staged}, notices={feed.libraryRun.svc.Notices - notices}, waited while the PC was in use={barred}, waited while a window was open={!quiet} ({whatBlocks}), installed when idle={installed} → restart \"{applied.FirstOrDefault()}\"");
        }

        /// <summary>A new version is announced once, not again right away, and again a week later.</summary>
        internal async Task<(bool Ok, string Detail)> Reminder()
        {
            var cfg = AiSettings.Load();
            // Auto-update off and the reminder state cleared, so the first check must announce the
            // version.
            cfg.AutoUpdate = false;
            cfg.UpdateRemindedAt = null;
            cfg.UpdateRemindedVersion = null;
            cfg.Save();
            int notices = feed.libraryRun.svc.Notices;
            string first = await updater.CheckAsync(feed.url);
            string second = await updater.CheckAsync(feed.url);
            var cfg2 = AiSettings.Load();
            // Backdating the last reminder by eight days makes the third check count as a week
            // later.
            cfg2.UpdateRemindedAt = DateTime.Now.AddDays(-8);
            cfg2.Save();
            string third = await updater.CheckAsync(feed.url);
            // Two notices are expected, from the first and third checks only.
            bool ok = first == "reminded" && second == "reminded recently" && third == "reminded"
                      && feed.libraryRun.svc.Notices == notices + 2;
            return (ok, $"first={first}, again right away={second}, a week later={third}, notices shown={feed.libraryRun.svc.Notices - notices}");
        }

        internal async Task<(bool Ok, string Detail)> RemoteRemove()
        {
            var applied = new List<string>();
            // A null message is recorded as an empty string, so the sequence check stays
            // comparable.
            AutoUpdater.RemoveHook = u => applied.Add(u.Message ?? "");
            // A remove action signed with strangerKey must not remove anything; the same action
            // signed with signingKey must call RemoveHook once with "Retired".
            feed.Publish(UpdateSigning.Sign(feed.Manifest(",\"action\":\"remove\",\"message\":\"Retired\""), feed.strangerKey));
            string fake = await updater.CheckAsync(feed.url);
            feed.Publish(UpdateSigning.Sign(feed.Manifest(",\"action\":\"remove\",\"message\":\"Retired\""), feed.signingKey));
            string real = await updater.CheckAsync(feed.url);
            // Restores the plain signed manifest so the remove action does not reach later checks.
            feed.Publish(UpdateSigning.Sign(feed.Manifest(""), feed.signingKey));
            bool ok = fake != "removed" && real == "removed"
                      && applied.SequenceEqual(new[] { "Retired" });
            return (ok, $"wrong key → {fake}; signed → {real}");
        }
    }

    private sealed class LibraryWait
    {
        public int before;
        public LibraryWaitRun run;
        internal object? EnoughShots()
        {
            // A polling condition: null until the "time-lapse" search (up to 500 results) holds at
            // least three more images than before, then true.
            if (run.ctx.library.Search("time-lapse", 500).Count(i => i.IsImage) < before + 3)
                return null;
            return true;
        }
    }

    private sealed class InstallRun
    {
        public string target;
        public string startedWith;
        internal void OldInstall()
        {
            // Lays down a first version plus a file that only the old install has.
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "Solvivan.exe"), "v1");
            File.WriteAllText(Path.Combine(target, "old-only.dll"), "x");
        }

        internal bool Launch(string exe, string args)
        {
            // Records the arguments instead of starting a process and reports success.
            startedWith = args;
            return true;
        }
    }

    private sealed partial class AccountRun
    {
        public string pickerAnswer;
        public MockSupabase sb;
        public DateTime? keepFirstRun;
        public LibraryRun libraryRun;
        public Func<string> check;
        internal Task<string?> Picker()
        {
            // Answers any picker prompt with the preset pickerAnswer.
            return Task.FromResult(pickerAnswer);
        }

        internal void PointAtMock(AiSettings st)
        {
            st.CloudUrl = sb.Url;
        }

        internal async Task<(bool Ok, string Detail)> RenameAndSignOut()
        {
            // The name is changed only on the mock server, so Account.Current must pick it up
            // through RefreshAsync.
            sb.Users["lena.berg@example.com"].First = "Lena M.";
            bool reached = await Account.RefreshAsync();
            bool renamed = Account.Current?.FirstName == "Lena M.";
            // Ending the sessions on the server must sign the user out locally and clear the saved
            // token on the next refresh.
            sb.EndSessions();
            await Account.RefreshAsync();
            bool endedHere = Account.SignedIn == false && AiSettings.Load().AccountToken == null;
            // Signs in again with a locally built id token; the test treats a null result as
            // success.
            string? again = await Account.SignInWithIdTokenAsync(Jwt(new { email = "lena.berg@example.com", name = "Lena Berg" }));
            int logouts = sb.Logouts;
            await Account.SignOutAsync();
            // Signing out must reach the server, raising its logout count by exactly one.
            bool ok = again == null && !Account.SignedIn && sb.Logouts == logouts + 1;
            return (reached && renamed && endedHere && ok,
                $"name updated={renamed}, ended on the server → signed out here={endedHere}, sign out ends the server session={ok}");
        }

        internal string? ShareExists()
        {
            // A polling condition: null while the mock still holds any share, "gone" once none
            // remain.
            return sb.Shares.Count != 0 ? null : "gone";
        }

        /// <summary>An uploaded clip gets its captions, preview GIF and poster, and the link options window shows the numbers, viewers and comments and saves only an https call-to-action.</summary>
        internal async Task<(bool Ok, string Detail)> WatchPage()
        {
            var keep = new KeptServer();
            keep.account = this;
            // Link calls go to the mock server for the whole test; finally clears this.
            SolvivanLinks.BaseOverride = sb.Url;
            // The user's server URL is kept and cleared during the test, then restored in finally
            // through keep.PutServerBack.
            keep.serverUrl = AiSettings.Load().ServerUrl;
            Edit(st => st.ServerUrl = null);
            try
            {
                var watched = new WatchedLink();
                watched.kept = keep;
                var name = "Watch page test";
                string path = Path.Combine(_dir, "watch-page-test.mp4");
                // Two seconds of frames, no audio.
                const int w = 320, h = 180;
                // 20 frames at 10 fps, each lasting 100 ms.
                using (var m = new Mp4Writer(path, w, h, 10, false, AudioMixer.Rate, AudioMixer.Channels))
                {
                    // Four bytes per pixel with the last set to 255; the first and third bytes
                    // change per frame so frames differ, and at f = 19 they are 228 and 65, still
                    // within a byte.
                    var frame = new byte[w * h * 4];
                    for (int f = 0; f < 20; f++)
                    {
                        for (int i = 0; i < frame.Length; i += 4)
                        {
                            frame[i] = (byte)(f * 12);
                            frame[i + 1] = 90;
                            frame[i + 2] = (byte)(255 - f * 10);
                            frame[i + 3] = 255;
                        }

                        // Stride is w * 4, matching the four bytes per pixel.
                        m.WriteVideo(frame, w * 4, 0, 0, TimeSpan.FromMilliseconds(f * 100),
                            TimeSpan.FromMilliseconds(100));
                    }

                    m.Finish();
                }

                // A sidecar .srt next to the clip; the uploaded captions must come back as WebVTT
                // with "." instead of "," before the milliseconds.
                File.WriteAllText(Path.ChangeExtension(path, ".srt"),
                    "1\n00:00:00,000 --> 00:00:01,500\nHello from the watch page.\n\n");
                watched.link = await SolvivanLinks.UploadAsync(path, name);
                // Waits up to 20000 ms for the captions, GIF and poster to reach the mock.
                await Until<string>(watched.AssetsUploaded, 20000);

                var vtt = watched.Asset("captions.vtt");
                string cues = vtt != null ? System.Text.Encoding.UTF8.GetString(vtt) : "";
                var gif = watched.Asset("preview.gif");
                var poster = watched.Asset("poster.jpg");
                // A GIF must start with the "GIF89a" header, and a poster over 100 bytes is taken
                // as a real image.
                bool extras = cues.StartsWith("WEBVTT") && cues.Contains("00:00:00.000 --> 00:00:01.500")
                              && gif != null && gif.Length > 6 && System.Text.Encoding.ASCII.GetString(gif, 0, 6) == "GIF89a"
                              && poster != null && poster.Length > 100;

                // Routes the window's owner calls through this link's OwnerCall helper.
                LinkExtras.CallHook = watched.OwnerCallHook;
                watched.window = new LinkOptionsWindow(watched.link, null);
                watched.window.Show();

                await Until<string>(watched.ViewersShown, 5000);
                await Settle();
                Shot(watched.window, "link-options.png");
                // The mock's data is expected to read as 3 views, 2 people, 75% watched and 1
                // comment.
                bool numbers = watched.window.Summary.Text.Contains("3 views") && watched.window.Summary.Text.Contains("2 people")
                               && watched.window.Summary.Text.Contains("75% watched") && watched.window.Summary.Text.Contains("1 comment");
                bool viewers = Descendants<TextBlock>(watched.window.Viewers).Any(t => t.Text == "ana@example.com")
                               && Descendants<TextBlock>(watched.window.Viewers).Any(t => t.Text == "Someone");
                bool comments = Descendants<TextBlock>(watched.window.CommentList).Any(t => t.Text == "Clear, thanks!");

                // The call-to-action must be an https address.
                watched.window.CtaLabel.Text = "Book a demo";
                watched.window.CtaUrl.Text = "http://not-safe.example";
                await watched.window.SaveAsync();
                bool refused = watched.window.Status.Text.Contains("https://") && !sb.LinkSettings.ContainsKey(watched.link.Id);

                watched.window.CtaUrl.Text = "https://solvivan.app/demo";
                watched.window.Password.Password = "open sesame";
                watched.window.AskEmail.IsChecked = true;
                await watched.window.SaveAsync();
                string saved;
                lock (sb.LinkSettings)
                    saved = sb.LinkSettings.GetValueOrDefault(watched.link.Id) ?? "";
                // The saved settings must reach the server as JSON with these exact keys and
                // values.
                bool reachedServer = saved.Contains("\"cta_url\":\"https://solvivan.app/demo\"")
                                     && saved.Contains("\"password\":\"open sesame\"")
                                     && saved.Contains("\"ask_email\":true");
                watched.window.Close();

                return (extras && numbers && viewers && comments && refused && reachedServer,
                    $"captions+poster+GIF uploaded={extras}, numbers \"{watched.window.Summary.Text}\"={numbers}, viewers={viewers}, comments={comments}, http button refused={refused}, settings saved={reachedServer}");
            }
            finally
            {
                // Runs even when a check throws, so the mock base, call hook and user's server URL
                // never leak into other tests.
                SolvivanLinks.BaseOverride = null;
                LinkExtras.CallHook = null;
                Edit(keep.PutServerBack);
            }
        }

        /// <summary>An account server that can't be reached leaves the user signed in.</summary>
        internal async Task<(bool Ok, string Detail)> ServerDown()
        {
            // Loopback port 9 is expected to have nothing answering.
            Edit(st => st.CloudUrl = "http://127.0.0.1:9");
            bool reached = await Account.RefreshAsync();
            // A failed refresh must keep both Allowed and SignedIn true.
            bool kept = Account.Allowed && Account.SignedIn;
            Edit(st => st.CloudUrl = sb.Url);
            return (!reached && kept,
                $"server unreachable={!reached}, still signed in={kept}");
        }

        internal void Reset(AiSettings st)
        {
            // Clears the account fields and cloud URL and restores FirstRunAt to the value kept in
            // keepFirstRun.
            st.CloudUrl = null;
            st.FirstRunAt = keepFirstRun;
            st.AccountToken = null;
            st.AccountEmail = null;
            st.AccountFirstName = null;
            st.AccountLastName = null;
            st.AccountProvider = null;
            st.AccountVerifiedAt = null;
            st.AccountExpires = null;
            st.SignInNudgeAt = null;
        }
    }

    /// <summary>The run whose library a <see cref="LibraryWait"/> counts in.</summary>
    private sealed class LibraryWaitRun
    {
        public Ctx ctx;
    }

    /// <summary>What <see cref="AccountRun.WatchPage"/> keeps to put back: the user's server.</summary>
    private sealed class KeptServer
    {
        public AccountRun account;
        public string? serverUrl;
        internal void PutServerBack(AiSettings st) => st.ServerUrl = serverUrl;
    }

    /// <summary>The link under test in <see cref="AccountRun.WatchPage"/> and its options window.</summary>
    private sealed class WatchedLink
    {
        public KeptServer kept;
        public SolvivanLinks.Link link;
        public LinkOptionsWindow window;
        /// <summary>
        /// These wrappers bind the mock and the link so they can be passed as plain delegates to
        /// Until and LinkExtras.CallHook.
        /// </summary>
        internal string? AssetsUploaded() => AssetsUp(kept.account.sb, link);
        internal byte[]? Asset(string name) => AssetOf(kept.account.sb, link, name);
        internal Task<JsonElement?> OwnerCallHook(string fn, object? args) => OwnerCall(link, fn, args);
        internal string? ViewersShown() => ViewersLoaded(window);
    }
}
