using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Capture;
using Clip.Editor;
using Clip.Library;
using Clip.Model;
using Clip.Setup;
using Clip.Video;

namespace Clip;

/// <summary>
/// End-to-end checks that run against real captures, the editor and the library.
/// </summary>
public static partial class SelfTestAll
{
    sealed partial class Ctx
    {
    /// <summary>
    /// AI cut tightening: with one spoken segment near the start and one near the end of the newest
    /// recording, tightening the silences to 0.5s must bring it down to about 1.35s.
    /// </summary>
    public async Task<(bool ok, string info)> TighteningAsync()
    {
        // Only the newest video whose path has no "(" is used; First throws if the library holds
        // no such video.
        var item = library.Search("", 500, "video").OrderByDescending(v => v.CapturedAt)
            .First(v => !v.Path.Contains("("));
        var orig = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(
            await Windows.Storage.StorageFile.GetFileFromPathAsync(item.Path));
        double originalSeconds = orig.OriginalDuration.TotalSeconds;
        var words = new List<TranscriptSegment>
        {
            new(TimeSpan.FromSeconds(0.3), TimeSpan.FromSeconds(0.6), "first"),
            new(TimeSpan.FromSeconds(originalSeconds - 0.6), TimeSpan.FromSeconds(originalSeconds - 0.35), "second"),
        };
        // The spoken parts last 0.3s and 0.25s. Gaps of at least 0.2s count as silence and are
        // tightened to 0.5s, so the result should be about 1.35s whatever the original length.
        var cut = await AutoZoom.CutSilencesAsync(item.Path, words, tightenTo: 0.5, minSilence: 0.2);
        var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(
            await Windows.Storage.StorageFile.GetFileFromPathAsync(cut));
        double seconds = clip.OriginalDuration.TotalSeconds;
        double expected = 1.35;
        // Allow 0.35s either side of 1.35s, and also require a cut of at least 0.5s so that an
        // untouched short clip cannot pass.
        return (Math.Abs(seconds - expected) < 0.35 && seconds < originalSeconds - 0.5,
            $"{originalSeconds:0.0}s → {seconds:0.00}s (≈{expected:0.0}s expected)");
    }

    /// <summary>A rectangle inside the stage, in virtual-screen coordinates.</summary>
    Int32Rect StageRect(SelfTestIntegration.Stage stage, int dx, int dy, int w, int h) =>
        new(stage.Region.X - vs.X + dx, stage.Region.Y - vs.Y + dy, w, h);

    /// <summary>
    /// A multi-area capture must be one image spanning all the chosen areas, with the space between them
    /// transparent, and the overlay must be told it is a multiple selection.
    /// </summary>
    public async Task<(bool ok, string info)> MultiAreaAsync(SelfTestIntegration.Stage stage)
    {
        var a = StageRect(stage, 0, 0, 120, 80);
        var b = StageRect(stage, 300, 200, 150, 100);
        // The union of both areas. With a at (0,0) 120×80 and b at (300,200) 150×100, relative to
        // the stage, this is 450×300.
        var bounds = new Int32Rect(a.X, a.Y, b.X + b.Width - a.X, b.Y + b.Height - a.Y);
        // The list of areas marks this as a multiple selection, which the overlay hint must report
        // as "[multiple]".
        next = new Selection(bounds, null, new() { a, b });

        await svc.Run(CaptureMode.MultiArea);

        var editorWindow = await NewestEditor(5000);
        var shot = editorWindow?.Document.Original;
        Close(editorWindow);
        if (shot is null) return (false, "no capture");

        byte[] Bgra(int x, int y)
        {
            var pixel = new byte[4];
            new FormatConvertedBitmap(shot, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return pixel;
        }
        // x=200 lies right of a, which ends at 120, and y=40 lies above b, which starts at 200, so
        // no area covers this pixel.
        var gap = Bgra(200, 40);      // between the two regions
        var inside = Bgra(10, 10);    // inside the first region
        // The size must equal the union bounds. Uncovered space must be fully transparent and
        // captured space fully opaque.
        bool ok = shot.PixelWidth == bounds.Width && shot.PixelHeight == bounds.Height &&
                  gap[3] == 0 && inside[3] == 255 && lastHint.Contains("[multiple]");
        return (ok, $"{shot.PixelWidth}x{shot.PixelHeight}, gap alpha {gap[3]}, area alpha {inside[3]}");
    }

    /// <summary>
    /// A fixed-size capture must show the overlay with that size in its hint, and the image has to be
    /// exactly 400×300.
    /// </summary>
    public async Task<(bool ok, string info)> FixedSizeStillWorksAsync(SelfTestIntegration.Stage stage)
    {
        // The hook answers the size prompt, so the run needs no user input.
        svc.FixedSizeHook = () => "400x300";
        next = new Selection(StageRect(stage, 10, 10, 400, 300), null, null);
        await svc.Run(CaptureMode.FixedSize);
        var image = await NewestEditor(5000);
        var size = (image?.Document.Original.PixelWidth, image?.Document.Original.PixelHeight);
        Close(image);
        return (lastHint.Contains("[fixed 400x300]") && size == (400, 300),
            $"overlay asked for a fixed frame={lastHint.Contains("[fixed 400x300]")}, image {size}");
    }

    /// <summary>
    /// "Include my mouse cursor" puts the pointer in the image, as the cursor's own picture in the
    /// cursor's own place, and as an ordinary object the user can delete.
    /// </summary>
    public async Task<(bool ok, string info)> CursorOverlayAsync(SelfTestIntegration.Stage stage)
    {
        var settings = AiSettings.Load();
        settings.IncludeCursor = true;
        settings.Save();
        // The cursor is placed 100,100 into the stage, and the selection starts at the stage
        // origin.
        SetCursorPos(stage.Region.X + 100, stage.Region.Y + 100);
        await Task.Delay(150);                                  // let the probe see the cursor once
        next = new Selection(StageRect(stage, 0, 0, 400, 300), null, null);
        await svc.Run(CaptureMode.Image);
        var editorWindow = await NewestEditor(5000);
        var cursor = editorWindow?.Document.Page.Objects.FirstOrDefault(o => o.Kind == ShapeKind.Cursor);
        // The 60–140 window allows for the cursor picture being drawn offset from its hot spot.
        // Data longer than 100 bytes means an actual picture was stored, not an empty object.
        bool pictured = cursor is { X1: > 60 and < 140, Y1: > 60 and < 140 } && cursor.Data is { Length: > 100 };
        // it has to be deletable like any other object: remove it and the surface has none left
        if (cursor is not null) { editorWindow!.Surface.SelectObject(cursor); editorWindow.Surface.DeleteSelected(); }
        bool deletable = editorWindow?.Document.Page.Objects.All(o => o.Kind != ShapeKind.Cursor) ?? false;
        Close(editorWindow);
        // Settings are reloaded before the flag is cleared, so only IncludeCursor is reset. If the
        // steps above throw, this reset does not run.
        var reset = AiSettings.Load();
        reset.IncludeCursor = false;
        reset.Save();
        return (pictured && deletable, cursor is null
            ? "no cursor object"
            : $"cursor object at {cursor.X1:0},{cursor.Y1:0} ({cursor.X2 - cursor.X1:0}×{cursor.Y2 - cursor.Y1:0}), deletable={deletable}");
    }

    /// <summary>
    /// A time-lapse adds its frames to the library as images and, once stopped, a GIF whose title starts
    /// with "Time-lapse".
    /// </summary>
    public async Task<(bool ok, string info)> TimeLapseToGifAsync(SelfTestIntegration.Stage stage)
    {
        svc.TimeLapseHook = () => "1";
        next = new Selection(StageRect(stage, 0, 0, 300, 200), null, null);
        // Earlier runs leave time-lapse images in the library, so only the frames added by this
        // run are counted.
        int before = library.Search("time-lapse", 500)
            .Count(i => i.IsImage);
        var run = svc.Run(CaptureMode.TimeLapse);
        // Wait for at least three new frames, or give up after 8 seconds.
        await Until(() => library.Search("time-lapse", 500)
            .Count(i => i.IsImage) >= before + 3, 8000);
        // Cancelling ends the time-lapse. Awaiting the run lets it finish writing the GIF before
        // the library is searched.
        svc.TimeLapseCts?.Cancel();
        await run;
        int after = library.Search("time-lapse", 500)
            .Count(i => i.IsImage) - before;
        var gif = library.Search("", 500, "gif").FirstOrDefault(g => g.Title.StartsWith("Time-lapse"));

        // tidy up the player window it opened
        foreach (var w in System.Windows.Application.Current.Windows.OfType<VideoWindow>().ToList()) w.Close();

        bool ok = after >= 3 && gif is not null && File.Exists(gif.Path);
        return (ok, $"{after} frames, GIF={gif?.Title}");
    }

    /// <summary>
    /// News is only accepted when signed with the news key: a stranger's key, no signature at all, or a
    /// message changed after signing are all refused.
    /// </summary>
    public static async Task<(bool ok, string info)> NewsNeedsSignatureAsync(object promo, string newsKey, string strangerKey)
    {
        var good = NewsService.Parse(UpdateSigning.Sign(NewsJson(new object[] { promo }), newsKey));
        var stranger = NewsService.Parse(UpdateSigning.Sign(NewsJson(new object[] { promo }), strangerKey));
        // A manifest with no signature property at all.
        var unsigned = NewsService.Parse(JsonSerializer.Serialize(
            new { manifest = Convert.ToBase64String(Encoding.UTF8.GetBytes(NewsJson(new object[] { promo }))) }));
        string signedJson = UpdateSigning.Sign(NewsJson(new object[] { promo }), newsKey);
        using var signed = JsonDocument.Parse(signedJson);
        // The message is changed after signing but keeps the signature of the original, so it must
        // fail verification.
        string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            NewsJson(new object[] { promo }).Replace("vendor.example/pro", "evil.example/pro")));
        var changed = NewsService.Parse(JsonSerializer.Serialize(
            new { manifest = tampered, signature = signed.RootElement.GetProperty("signature").GetString() }));
        await Task.CompletedTask;
        return (good.Count == 1 && good[0].Title == "Meet Solvivan Pro" && stranger.Count == 0 && unsigned.Count == 0 && changed.Count == 0,
            $"signed={good.Count}, stranger's key={stranger.Count}, unsigned={unsigned.Count}, changed after signing={changed.Count}");
    }

    /// <summary>The news key signs news only: an update signed with it is refused.</summary>
    public static async Task<(bool ok, string info)> StudioKeySignsNewsOnlyAsync(object promo)
    {
        var (privateKey, publicKey) = UpdateSigning.NewKey();
        // The update test key is saved here and restored in finally, so later checks keep whatever
        // key was set before.
        string keepTest = UpdateSigning.TestKey;
        UpdateSigning.TestKey = null;
        // News now trusts the fresh key, while updates have no test key. The same signature must
        // therefore pass for news and fail for updates.
        NewsSigning.TestKey = publicKey;
        try
        {
            var news = NewsService.Parse(UpdateSigning.Sign(NewsJson(new object[] { promo }), privateKey));
            var update = Updater.Parse(UpdateSigning.Sign("{\"version\":\"99.0.0\",\"file\":\"Solvivan-99.zip\",\"sha256\":\"00\"}", privateKey));
            await Task.CompletedTask;
            return (news.Count == 1 && update is null,
                $"message with the Studio key accepted={news.Count == 1}, update with the Studio key accepted={update is not null} ({Updater.LastProblem})");
        }
        finally
        {
            // Clear the news test key so a key made only for this check is not trusted afterwards.
            NewsSigning.TestKey = null;
            UpdateSigning.TestKey = keepTest;
        }
    }
    }
}
