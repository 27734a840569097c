using Clip.Ai;
using Clip.Capture;
using Xunit;

namespace Clip.Tests;

public class CaptureTests
{
    // A 300x400 view of a 2000-row page at a scroll position, with a 60-row bar on top and a
    // 40-row bar at the bottom that every view repeats.
    static ScrollingCapture.Frame View(byte[] page, int scroll)
    {
        var px = new byte[300 * 400 * 4];
        for (int y = 0; y < 400; y++)
            for (int x = 0; x < 300; x++)
            {
                int i = (y * 300 + x) * 4;
                if (y < 60 || y >= 360) { px[i] = 40; px[i + 1] = 40; px[i + 2] = y < 60 ? (byte)200 : (byte)90; px[i + 3] = 255; }
                else Buffer.BlockCopy(page, ((scroll + y - 60) * 300 + x) * 4, px, i, 4);
            }
        return new ScrollingCapture.Frame(300, 400, px);
    }

    [Fact]
    public void StitcherKeepsBarsOnceAndEveryPageRow()
    {
        var rng = new Random(7);
        var page = new byte[300 * 2000 * 4];
        for (int y = 0; y < 2000; y++)
        {
            byte shade = (byte)rng.Next(30, 250);
            for (int x = 0; x < 300; x++)
            {
                int i = (y * 300 + x) * 4;
                page[i] = shade; page[i + 1] = (byte)(x ^ y); page[i + 2] = (byte)(y / 8); page[i + 3] = 255;
            }
        }
        var st = new ScrollingCapture.Stitcher(View(page, 0));
        for (int pos = 137, n = 0; n < 50; pos = Math.Min(pos + 137, 1700), n++)
            if (!st.Add(View(page, pos))) break;
        Assert.Equal(60 + 2000 + 40, st.Height);
        // The same view again adds nothing; a view of another size is refused.
        Assert.False(st.Add(View(page, 1700)));
        Assert.False(st.Add(new ScrollingCapture.Frame(300, 200, new byte[300 * 200 * 4])));
    }

    [Fact]
    public void PresetsBecomeTheSetupTheyStandFor()
    {
        var gif = CaptureService.SetupOf(new CapturePreset { Mode = "Gif", Area = "FullScreen" });
        Assert.Equal(("Video", true, "FullScreen"), (gif.Tab, gif.Gif, gif.VideoSelection));

        var camera = CaptureService.SetupOf(new CapturePreset { Mode = "Camera", Area = "Fixed", Output = "Library" });
        Assert.Equal(("Video", "CameraOnly", "Library"), (camera.Tab, camera.VideoSelection, camera.OpenIn));

        var fixedSize = CaptureService.SetupOf(new CapturePreset
        {
            Area = "Fixed", Width = 400, Height = 300, Delay = 5, Border = true, Shadow = true, Output = "Cloud"
        });
        Assert.Equal(("Image", "Fixed", 400, 300), (fixedSize.Tab, fixedSize.ImageSelection, fixedSize.Width, fixedSize.Height));
        Assert.Equal((true, 5, "BorderShadow"), (fixedSize.Delay, fixedSize.DelaySeconds, fixedSize.Effect));
        Assert.Equal(("Editor", "Cloud"), (fixedSize.OpenIn, fixedSize.Share));

        var text = CaptureService.SetupOf(new CapturePreset { Mode = "Text", Area = "FullScreen", Output = "Clipboard", Border = false, TornEdge = true });
        Assert.Equal(("Text", "Clipboard", "Torn", false), (text.ImageSelection, text.OpenIn, text.Effect, text.Delay));
    }

    [Theory]
    [InlineData("1280 × 720", true, 1280, 720)]
    [InlineData("4x720", false, 0, 0)]
    [InlineData("1280x720x3", false, 0, 0)]
    public void ExactSizesAreReadAsTyped(string typed, bool ok, int width, int height)
    {
        Assert.Equal(ok, CaptureService.TryParseSize(typed, out var w, out var h));
        if (ok) Assert.Equal((width, height), (w, h));
    }

    [Fact]
    public void HotkeysFallBackToTheirDefaultsAndReadAsPeopleWriteThem()
    {
        var s = new AiSettings();
        Assert.Equal("PrintScreen", CaptureService.EffectiveHotkey(CaptureMode.Capture, s));
        s.Hotkeys["Capture"] = "";                                   // saved empty: no hotkey
        Assert.Equal("", CaptureService.EffectiveHotkey(CaptureMode.Capture, s));
        Assert.Equal("Ctrl+Print Screen", CaptureService.ShortcutLabel("Ctrl+PrintScreen"));
    }

    [Fact]
    public void HdrWhiteBecomesFullWhite()
    {
        Half[] row = [(Half)2f, (Half)1f, (Half)0f, (Half)1f, (Half)5f, (Half)(-1f), (Half)0.5f, (Half)1f];
        var bgra = new byte[8];
        Hdr.ToneMapRow(row, bgra, 2f);
        Assert.Equal(new byte[] { 0, 188, 255, 255, 137, 0, 255, 255 }, bgra);
    }

    [Fact]
    public void PausedScreenMemoryCountsItsLastSecondsBackFromThePause()
    {
        var paused = DateTime.UtcNow.AddSeconds(-20);
        var five = TimeSpan.FromSeconds(5);
        // Paused 20 s ago (a hold's press): pictures and clicks of the 5 s before it, none after it or older.
        Assert.True(ScreenMemory.InWindow(paused.AddSeconds(-4), five, null, paused));
        Assert.False(ScreenMemory.InWindow(paused.AddSeconds(-6), five, null, paused));
        Assert.False(ScreenMemory.InWindow(paused.AddSeconds(1), five, null, paused));
        // Running, the 5 s before now; Rewind's own end comes first.
        Assert.False(ScreenMemory.InWindow(paused.AddSeconds(-4), five, null, null));
        Assert.True(ScreenMemory.InWindow(DateTime.UtcNow.AddSeconds(-1), five, null, null));
        Assert.True(ScreenMemory.InWindow(paused.AddSeconds(-14), five, paused.AddSeconds(-10), paused));
    }
}
