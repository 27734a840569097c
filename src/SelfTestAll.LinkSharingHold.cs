/*
 * Exercises link sharing and the press-and-hold capture gesture against a mock service and live
 * WPF windows, with each test returning a pass flag and a readable detail line. LinkSharing
 * changes settings through Edit and must reach its finally so that the link base and server URL go
 * back. The small helpers beside it return null while a condition is unmet and a marker value once
 * it is met, so they can be polled while waiting. HoldScene keeps the test window, its button
 * position and a click counter that its gesture tests share, and each test reads svc.Hold counters
 * before and after it acts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Model;
using Clip.Setup;
using Clip.Share;
using Clip.Vision;

namespace Clip;

public static partial class SelfTestAll
{
    // A screenshot is shared from the quick preview. The link comes back, the picture went up as a PNG
    // without the email on it, and the link is on the clipboard. Settings lists the link and can stop
    // it. While signed out, nothing is uploaded.
    static async Task<(bool ok, string detail)> LinkSharing(MockSupabase sb, CaptureService svc, BitmapSource shot)
    {
        // Sends link calls to the mock's URL instead of the real service; the finally puts it back
        // to null.
        SolvivanLinks.BaseOverride = sb.Url;
        // Kept before the edit below clears ServerUrl, so the finally can put the user's server
        // back.
        var keepServer = AiSettings.Load().ServerUrl;
        // Hiding private details and checking before sharing make the upload go through the
        // redaction path that the OCR check below tests. Emptying SharedLinks means the Settings
        // list later shows only the link made here.
        Edit(st =>
        {
            st.ServerUrl = null;
            st.PrivateDetails = "Hide";
            st.CheckBeforeSharing = true;
            st.SharedLinks = new List<SolvivanLinks.Link>();
        });
        try
        {
            var doc = new ClipDocument { Original = shot };
            // The window title carries the word that the upload check later looks for in the
            // asset's second field.
            doc.Meta.App = "Acme Cloud Console";
            doc.Meta.WindowTitle = "Billing settings: Acme Cloud";
            var predoc = Path.Combine(_dir, "link-test.clip");
            ClipFile.Save(doc, predoc);

            var pv = QuickPreview.Show(svc, doc, predoc);
            await Settle();
            Shot(pv, "preview-with-link.png");
            pv.LinkButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Waits up to 20 s for LastLink to become non-null.
            await Until(() => pv.LastLink, 20000);
            // With no shares the default tuple has null fields, so the type comparison fails
            // instead of throwing.
            var asset = sb.Shares.Values.LastOrDefault();
            bool uploaded = (pv.LastLink?.StartsWith("https://solvivan.app/s/") ?? false)
                && asset.Item1 == "image/png" && asset.Item2.Contains("Billing");
            string text = "";
            // The picture is only decoded and read when bytes came back; otherwise text stays
            // empty.
            if (asset.Item3 != null && asset.Item3.Length > 0)
            {
                var frame = BitmapFrame.Create(new MemoryStream(asset.Item3),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                text = (await LocalVision.OcrAsync(frame)).Item1;
            }
            // Empty OCR text fails the check, so a blank or unreadable upload cannot pass just
            // because it has no '@'.
            bool publicOk = text.Length > 0 && !text.Contains("@");
            bool copied = ClipText() == pv.LastLink;

            var st = new SettingsWindow(null, svc);
            st.Show();
            await Settle();
            // The Stop sharing button is found by its caption among the panel's descendants.
            var stop = Descendants<System.Windows.Controls.Button>(st.SharedLinksPanel)
                .FirstOrDefault(b => b.Content as string == "Stop sharing");
            bool stopshows = stop != null;
            stop?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Until(() => sb.Shares.Count == 0 ? "gone" : null, 5000);
            await Settle();
            // Stopping must clear three places: the mock's shares, the local active list and the
            // buttons in the panel.
            bool stopped = sb.Shares.Count == 0
                && SolvivanLinks.Active().Count == 0
                && !Descendants<System.Windows.Controls.Button>(st.SharedLinksPanel).Any();
            // Any question asked on close is answered No, so closing does not wait on a dialog.
            st.AskOverride = _ => MessageBoxResult.No;
            st.Close();

            // Signed out, the upload is refused with a message that asks to sign in.
            string signedOut = null;
            // The token is kept so the finally on this step can restore the signed-in state even
            // if the upload throws something other than InvalidOperationException.
            var keepToken = AiSettings.Load().AccountToken;
            var png = Path.Combine(_dir, "link-test.png");
            ShareService.Export(shot, png, "link test");
            int before = sb.Shares.Count;
            Edit(s => s.AccountToken = null);
            try { await SolvivanLinks.UploadAsync(png, "x"); }
            catch (InvalidOperationException e) { signedOut = e.Message; }
            finally { Edit(s => s.AccountToken = keepToken); }
            // A share appearing despite the refusal overrides the message, so the final check
            // fails even when a sign-in message was also seen.
            if (sb.Shares.Count != before) signedOut = "uploaded anyway";

            bool ok = uploaded && publicOk && copied && stopshows && stopped
                && signedOut != null && signedOut.Contains("Sign in");
            return (ok,
                $"link {pv.LastLink} uploaded={uploaded}, email hidden on the uploaded picture={publicOk}, on clipboard={copied}, " +
                $"listed in Settings={stopshows}, stop sharing={stopped}, signed out → \"{signedOut}\"");
        }
        finally
        {
            SolvivanLinks.BaseOverride = null;
            // Uses the server value read before the first Edit, since that Edit has already
            // cleared ServerUrl.
            Edit(st => RestoreServer(st, keepServer));
        }
    }

    static void RestoreServer(AiSettings st, string keepServer)
    {
        st.ServerUrl = keepServer;
        // The link list is emptied rather than restored to what it held before.
        st.SharedLinks = new List<SolvivanLinks.Link>();
    }

    /// <summary>
    /// A null card or a disabled Not now button both give null.
    /// </summary>
    static string NotNowReady(AccountWindow card) => (card?.NotNowButton.IsEnabled ?? false) ? "on" : null;

    static bool SavedIn(string folder, string name) => File.Exists(Path.Combine(folder, name));

    /// <summary>
    /// Counts stored assets whose key starts with the link id. For example, 2 assets give null and
    /// 3 give "up".
    /// </summary>
    static string AssetsUp(MockSupabase sb, SolvivanLinks.Link link) =>
        sb.Assets.Keys.Count(k => k.Item1 == link.Id) < 3 ? null : "up";

    static byte[] AssetOf(MockSupabase sb, SolvivanLinks.Link link, string name)
    {
        // Reads under a lock on the assets dictionary, so the lookup cannot overlap other code
        // that holds the same lock.
        lock (sb.Assets)
            return sb.Assets.TryGetValue((link.Id, name), out var bytes) ? bytes : null;
    }

    // Answers the owner's calls the way the service would, for the link under test.
    static Task<JsonElement?> OwnerCall(SolvivanLinks.Link link, string fn, object args)
    {
        string json;
        switch (fn)
        {
            case "my_share_stats":
                // One video link with 3 views by 2 people, 75 % average watched, and every option
                // flag spelled out.
                json = "[{\"id\":\"" + link.Id + "\",\"title\":\"Watch page test\",\"kind\":\"video\",\"views\":3,\"people\":2,\"avg_percent\":75,\"comments\":1,\"reactions\":4,\"settings\":{\"cta_label\":null,\"cta_url\":null,\"comments\":true,\"reactions\":true,\"insights\":true,\"ask_email\":false,\"password\":false}}]";
                break;
            case "share_viewers":
                json = "[{\"email\":\"ana@example.com\",\"percent\":100,\"seconds\":2,\"plays\":2,\"last_at\":\"2026-10-20T10:00:00Z\"},{\"email\":null,\"percent\":50,\"seconds\":1,\"plays\":1,\"last_at\":\"2026-10-20T09:00:00Z\"}]";
                break;
            case "share_comments_for_owner":
                json = "[{\"id\":7,\"name\":\"Ana\",\"body\":\"Clear, thanks!\",\"t\":1.2,\"at\":\"2026-10-20T10:01:00Z\",\"hidden\":false}]";
                break;
            // Unknown function names get a JSON null element, not a null result.
            default:
                json = "null";
                break;
        }
        return Task.FromResult<JsonElement?>(JsonDocument.Parse(json).RootElement);
    }

    /// <summary>
    /// Two viewer rows are expected, matching the two entries that share_viewers returns.
    /// </summary>
    static string ViewersLoaded(LinkOptionsWindow w) => w.Viewers.Children.Count < 2 ? null : "loaded";

    /// <summary>
    /// Ready only once the Ask button is enabled and a semantic result exists; true is boxed so
    /// that null can mean not yet.
    /// </summary>
    static object AskReady(LibraryWindow lib) =>
        !lib.AskBtn.IsEnabled || lib.LastSemantic == null ? null : (object)true;

    static int ShellThumbnail(string file, out IntPtr hbmp)
    {
        hbmp = IntPtr.Zero;
        var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
        // The image is only requested when creating the item returned 0. The HRESULT is returned
        // either way, and hbmp stays zero if either call fails.
        int hr = SHCreateItemFromParsingName(file, IntPtr.Zero, ref iid, out IShellItemImageFactory item);
        if (hr == 0)
            hr = item.GetImage(new NativeSize { cx = 256, cy = 256 }, 8, out hbmp);
        return hr;
    }

    static string HandlerGet(object handler, Type keyType, string field) =>
        (string)handler.GetType().GetMethod("Get").Invoke(handler, new object[] { keyType.GetField(field).GetValue(null) });

    // The press-and-hold gesture over a test window with a button on it.
    sealed partial class HoldScene
    {
        /// <summary>
        /// Incremented by OnButtonClick, so tests compare it before and after a gesture to count
        /// clicks that reached the button.
        /// </summary>
        public int clicks;
        /// <summary>
        /// cx and cy are the screen point over the button that the gestures are driven at.
        /// </summary>
        public int cx;
        public int cy;
        public Border bg;
        public System.Windows.Controls.Button btn;
        public System.Windows.Window win;
        public string strays;
        public string allVisible;
        public CaptureService svc;

        public void OnButtonClick(object sender, RoutedEventArgs e)
        {
            clicks++;
        }

        // A click, a short hold and a press that moves away start no capture, and the clicks reach the button.
        public async Task<(bool ok, string detail)> MovedPress()
        {
            // Three presses follow: an 80 ms click, a 600 ms hold, and a press that moves 40 by 90
            // pixels after 250 ms and is then held 1.5 s.
            int triggers = svc.Hold.Triggers;
            int c0 = clicks;
            MouseTo(cx, cy);
            await Task.Delay(100);
            LeftButton(true);
            await Task.Delay(80);
            LeftButton(false);
            await Task.Delay(300);
            LeftButton(true);
            await Task.Delay(600);
            LeftButton(false);
            await Task.Delay(300);
            LeftButton(true);
            await Task.Delay(250);
            MouseTo(cx + 40, cy + 90);
            await Task.Delay(1500);
            // The ring is checked while the moved press is still down, before release could hide
            // it.
            bool noRing = !svc.Hold.RingVisible;
            LeftButton(false);
            await Task.Delay(400);
            bool ok = svc.Hold.Triggers == triggers
                && !System.Windows.Application.Current.Windows.OfType<RegionSelectWindow>().Any(w => w.IsVisible);
            // Only the first two presses count as clicks, because the third is released away from
            // the button.
            return (ok && noRing && clicks == c0 + 2,
                $"captures started={svc.Hold.Triggers - triggers}, ring after a moved press={!noRing}, clicks that reached the button={clicks - c0} (expected 2)");
        }

        // Editors open one after another, also with the second press over the first editor.
        public async Task<(bool ok, string detail)> OpenEditors()
        {
            // Each new editor is found by comparing open editors with the before list.
            svc.AllInOneHook = () => "Image";
            var before = System.Windows.Application.Current.Windows.OfType<EditorWindow>().ToList();
            var first = await DragToEditor(before, cx, cy);
            await Task.Delay(400);
            EditorWindow second = null;
            if (first != null)
            {
                // The second press lands 40 units below the top edge, at the horizontal middle of
                // the first editor, converted to screen pixels.
                var e = first.PointToScreen(new System.Windows.Point(first.ActualWidth / 2, 40));
                // Adding first to before means the second drag must open a different editor to
                // count.
                before.Add(first);
                second = await DragToEditor(before, (int)e.X, (int)e.Y);
            }
            var third = await DragToEditor(before, cx - 120, cy - 80);
            foreach (var w in System.Windows.Application.Current.Windows.OfType<EditorWindow>().Where(x => !before.Contains(x)).ToList())
                Close(w);
            return (first != null && second != null && third != null,
                $"first={first != null}, second (over the editor)={second != null}, third={third != null}");
        }

        // Over an excluded app a hold starts nothing.
        public async Task<(bool ok, string detail)> ExcludedApp()
        {
            int triggers = svc.Hold.Triggers;
            var keep = svc.Hold.ExcludedApps;
            // Putting this process's own name in the set, case-insensitively, makes the test
            // window an excluded app. The previous set is put back afterwards.
            svc.Hold.ExcludedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { System.Diagnostics.Process.GetCurrentProcess().ProcessName };
            MouseTo(cx, cy);
            await Task.Delay(100);
            LeftButton(true);
            await Task.Delay(1600);
            bool ring = svc.Hold.RingVisible;
            LeftButton(false);
            await Task.Delay(300);
            svc.Hold.ExcludedApps = keep;
            return (svc.Hold.Triggers == triggers && !ring, $"started={svc.Hold.Triggers - triggers}, ring={ring}");
        }

        // Buttons and title bars count as interactive, empty space does not; a hold on empty space
        // starts at the quick time, on a button at the full hold time, and the button is not clicked.
        public async Task<(bool ok, string detail)> TitleBarAndTiming()
        {
            var titled = new System.Windows.Window
            {
                Width = 360,
                Height = 160,
                Left = 760,
                Top = 160,
                Title = "Solvivan title bar test",
                ShowInTaskbar = false,
                Topmost = true
            };
            titled.Show();
            await Task.Delay(400);
            var dpi = VisualTreeHelper.GetDpi(win);
            // A negative y relative to the client area lands in the title bar above it.
            var bar = titled.PointToScreen(new System.Windows.Point(80, -12));
            // The test window's position is converted to physical pixels before the 30-pixel
            // offset. For example, Left 100 at a 1.5 scale gives x = 180.
            var empty = new System.Drawing.Point((int)(win.Left * dpi.DpiScaleX) + 30, (int)(win.Top * dpi.DpiScaleY) + 30);
            bool onButton = HoldGesture.Interactive(new System.Drawing.Point(cx, cy));
            bool onEmpty = HoldGesture.Interactive(empty);
            bool onBar = HoldGesture.Interactive(new System.Drawing.Point((int)bar.X, (int)bar.Y));
            titled.Close();

            var hold = svc.Hold;
            int keepMs = hold.HoldMs;
            int keepQuick = hold.QuickMs;
            // Longer times make the quick and full starts far enough apart to tell by timing.
            // Empty space must start between 1.3 and 2.1 s and the button between 2.8 and 3.7 s.
            hold.HoldMs = 3000;
            hold.QuickMs = 1500;
            svc.AllInOneHook = () => null;
            int c0 = clicks;
            try
            {
                var (emptySecs, emptyQuick) = await Hold(hold, empty.X, empty.Y);
                var (buttonSecs, buttonQuick) = await Hold(hold, cx, cy);
                bool notClicked = clicks == c0;
                bool timed = onButton && !onEmpty && onBar
                    && emptyQuick && emptySecs > 1.3 && emptySecs < 2.1
                    && !buttonQuick && buttonSecs > 2.8 && buttonSecs < 3.7;
                return (timed && notClicked,
                    $"button={onButton}, empty={onEmpty}, title bar={onBar}; hold on empty space started after {emptySecs:0.00} s (quick={emptyQuick}), on the button after {buttonSecs:0.00} s (quick={buttonQuick}), button clicked={!notClicked}");
            }
            finally
            {
                hold.HoldMs = keepMs;
                hold.QuickMs = keepQuick;
                // The hook is set back to return "Image", not to the value it held before this
                // test.
                svc.AllInOneHook = () => "Image";
            }
        }
    }
}
