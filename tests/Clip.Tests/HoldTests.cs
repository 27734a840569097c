using Clip.Capture;
using Xunit;

namespace Clip.Tests;

public class HoldTests
{
    [Fact]
    public void RingShowsAtAThirdAndQuickHoldsStartSooner()
    {
        var hold = new HoldGesture { HoldMs = 3000, QuickMs = 1500 };
        // Over a button: nothing, then the ring at a third, then the capture at the full time.
        Assert.Equal(0, hold.StageAt(999, quick: false));
        Assert.Equal(1, hold.StageAt(1000, quick: false));
        Assert.Equal(1, hold.StageAt(2999, quick: false));
        Assert.Equal(2, hold.StageAt(3000, quick: false));
        // Over empty space the quick time counts.
        Assert.Equal(1, hold.StageAt(500, quick: true));
        Assert.Equal(2, hold.StageAt(1500, quick: true));
        // A quick time longer than the hold never makes the hold longer.
        hold.QuickMs = 5000;
        Assert.Equal(2, hold.StageAt(3000, quick: true));
    }

    [Fact]
    public void APressThatMovesAwayIsADrag()
    {
        Assert.False(HoldGesture.MovedAway(8, -8));
        Assert.True(HoldGesture.MovedAway(9, 0));
        Assert.True(HoldGesture.MovedAway(0, -9));
    }

    [Fact]
    public void ExcludedAppsAreProcessNamesWithoutExe()
    {
        var names = HoldGesture.AppNames("mspaint, krita.exe;  \"Photoshop.EXE\" ,");
        Assert.Equal(3, names.Count);
        Assert.Contains("krita", names);
        Assert.Contains("MSPaint", names);
        Assert.Contains("photoshop", names);
        Assert.Empty(HoldGesture.AppNames(null));
    }

    [Fact]
    public void TapeShowsEachPictureUntilTheNextAndTheLastUntilTheEnd()
    {
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var at = new[] { t0, t0.AddSeconds(0.4), t0.AddSeconds(0.8) };
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2 },
            ScreenTape.Timeline(at, t0.AddSeconds(1.5), 10));
        Assert.Empty(ScreenTape.Timeline([], t0, 10));
    }

    [Fact]
    public void VideoWaysOfTheBarPickTheirArea()
    {
        var area = new System.Drawing.Rectangle(100, 100, 200, 120);
        var window = new System.Drawing.Rectangle(50, 40, 800, 600);
        var screen = new System.Drawing.Rectangle(0, 0, 1920, 1080);
        Assert.Equal(screen, CaptureService.VideoArea("Screen", area, window, screen));
        Assert.Equal(window, CaptureService.VideoArea("Window", area, window, screen));
        Assert.Equal(area, CaptureService.VideoArea("Window", area, null, screen));
        Assert.Equal(area, CaptureService.VideoArea("Area", area, window, screen));
    }
}
