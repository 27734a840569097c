/*
 * Tests the click log saved beside a recording and the auto-zoom camera driven by it, how guide
 * steps are chosen from clicks, chapters or speech, and transcript cutting: finding fillers, the
 * time ranges kept once words are removed, and placing source times on the shortened timeline.
 * Clicks and chapters are files keyed by the video's path, so the guide test writes them beside
 * the same path to show which source wins.
 */
using Clip.Ai;
using Clip.Guides;
using Clip.Recording;
using Clip.Video;
using Xunit;

namespace Clip.Tests;

public class AutoZoomTests
{
    [Fact]
    public void ClickFileRoundTripsInTimeOrder()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var video = Path.Combine(dir.FullName, "rec.mp4");
            // Before any save there is no click file, and LoadClicks returns an empty list instead
            // of failing.
            Assert.Empty(AutoZoom.LoadClicks(video));
            // Clicks are saved out of time order; the boolean in each is not part of what
            // LoadClicks returns.
            AutoZoom.SaveClicks(video, [new(TimeSpan.FromSeconds(3.5), 400, 150, true), new(TimeSpan.FromSeconds(0.6), 120, 60, false)]);
            var clicks = AutoZoom.LoadClicks(video);
            // Read back as (seconds, x, y) tuples sorted by time, so 0.6 comes before 3.5.
            Assert.Equal([(0.6, 120.0, 60.0), (3.5, 400.0, 150.0)], clicks);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void CameraEasesInHoldsThroughABurstAndStaysInTheFrame()
    {
        var clicks = new List<(double t, double x, double y)> { (10, 700, 100), (12, 100, 400) };
        // Half a second before the first click the camera is still at zoom 1, centred on the
        // 800×500 frame at (400, 250).
        Assert.Equal((1.0, 400.0, 250.0), AutoZoom.Camera(clicks, 9.5, 800, 500));
        var (z, cx, cy) = AutoZoom.Camera(clicks, 10, 800, 500);
        // Full zoom on the click, the view kept inside the frame: 800/1.8 wide around x ≤ 800 − 222.2.
        Assert.Equal(1.8, z, 6);
        Assert.Equal(800 - 800 / 1.8 / 2, cx, 6);
        // Likewise upward: the view is 500/1.8 ≈ 277.8 tall, so the click at y 100 is raised to a
        // centre of 138.9.
        Assert.Equal(500 / 1.8 / 2, cy, 6);
        // The second click is in the same burst: still zoomed between them, gliding toward it.
        var mid = AutoZoom.Camera(clicks, 11, 800, 500);
        Assert.Equal(1.8, mid.zoom, 6);
        // Between clicks the centre moves from x 700 toward the second click at x 100.
        Assert.True(mid.cx < cx);
        // Held 1.6 s after the last click, back out 0.6 s later.
        Assert.Equal(1.8, AutoZoom.Camera(clicks, 13.6, 800, 500).zoom, 6);
        // 14.3 s is past 12 + 1.6 + 0.6 = 14.2 s, so the zoom is fully back to 1.
        Assert.Equal(1.0, AutoZoom.Camera(clicks, 14.3, 800, 500).zoom, 6);
    }
}

public class VideoGuideTests
{
    [Fact]
    public void StepsComeFromClicksElseChaptersElseSpeechAndAreThinned()
    {
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rec.mp4");
        // Five one-second speech segments starting at 0, 5, 21, 30 and 45 seconds.
        List<TranscriptSegment> segs = [.. new[] { 0, 5, 21, 30, 45 }.Select(s => new TranscriptSegment(TimeSpan.FromSeconds(s), TimeSpan.FromSeconds(s + 1), "x"))];
        // At lists the times of the steps Moments picks, capped by max, which is 20 unless given.
        double[] At(int max = 20) => VideoGuide.Moments(video, segs, 60, max).Select(m => m.T).ToArray();

        // From 0, the segment at 5 is under 20 s later and dropped, 21 is kept, 30 is under 20 s
        // after 21 and dropped, 45 is kept.
        Assert.Equal([0, 21, 45], At());                                   // speech, one step per 20 s
        File.WriteAllText(Share.Collaboration.ChaptersPath(video), """[{"t":0,"title":"A"},{"t":33,"title":"B"}]""");
        Assert.Equal([0, 33], At());                                       // chapters win over speech
        // a click within 1.2 s and 40 px of the last step folds into it; one far off or later doesn't
        AutoZoom.SaveClicks(video, [new(TimeSpan.FromSeconds(2), 100, 100, false), new(TimeSpan.FromSeconds(3), 120, 120, false),
            new(TimeSpan.FromSeconds(3.1), 200, 100, false), new(TimeSpan.FromSeconds(4.5), 200, 100, false)]);
        // The 3 s click is 1 s and about 28 px from the 2 s one, so it folds in; 3.1 s is more
        // than 40 px off, and 4.5 s sits on the same spot 1.4 s later, so both stay, and clicks
        // now outrank the chapters.
        Assert.Equal([2, 3.1, 4.5], At());
        // With a limit of two, the first two steps remain.
        Assert.Equal([2, 3.1], At(max: 2));
    }
}

public class TextCutTests
{
    static TranscriptWord W(double s, double e, string t) => new(TimeSpan.FromSeconds(s), TimeSpan.FromSeconds(e), t);

    /// <summary>
    /// Fillers sit at indices 1 ("um,") and 5 ("Uh"), and "is" ends at 2.4 s while "great." starts
    /// at 5.0 s, leaving a 2.6 s pause.
    /// </summary>
    static readonly List<TranscriptWord> Words =
        [W(0.5, 0.9, "So"), W(1.0, 1.3, "um,"), W(1.4, 1.9, "this"), W(2.0, 2.4, "is"), W(5.0, 5.6, "great."), W(5.7, 6.1, "Uh"), W(6.2, 6.8, "really.")];

    static double Total(List<(TimeSpan Start, TimeSpan End)> r) => r.Sum(k => (k.End - k.Start).TotalSeconds);

    [Fact]
    public void FillersAreFoundWhateverTheirCaseAndPunctuation()
    {
        // "um," and "Uh" match despite the comma and capital, the string form ignores trailing
        // dots, and the ordinary word "her" does not match.
        Assert.Equal([1, 5], Enumerable.Range(0, Words.Count).Where(i => TextCut.IsFiller(Words[i])));
        Assert.True(TextCut.IsFiller("Erm..."));
        Assert.False(TextCut.IsFiller("her"));
    }

    [Fact]
    public void NothingCutKeepsTheWholeVideo()
    {
        // With nothing cut and shrinking off, one range spans the whole 8 s.
        var keep = TextCut.KeepRanges(Words, new HashSet<int>(), TimeSpan.FromSeconds(8), false, 0.8);
        Assert.Equal([(TimeSpan.Zero, TimeSpan.FromSeconds(8))], keep);
    }

    [Fact]
    public void CutWordsLeaveHolesAndLongPausesShrink()
    {
        var keep = TextCut.KeepRanges(Words, new HashSet<int> { 1, 5 }, TimeSpan.FromSeconds(8), true, 0.8);
        // 1.15 s and 5.9 s are the middles of the cut fillers, and 3 to 4.5 s lies inside the long
        // pause, which must not survive whole.
        Assert.DoesNotContain(keep, k => k.Start.TotalSeconds < 1.15 && k.End.TotalSeconds > 1.15);
        Assert.DoesNotContain(keep, k => k.Start.TotalSeconds < 5.9 && k.End.TotalSeconds > 5.9);
        Assert.DoesNotContain(keep, k => k.Start.TotalSeconds <= 3 && k.End.TotalSeconds >= 4.5);
        // Ranges come in time order with a gap between neighbours, never touching or overlapping.
        Assert.True(keep.Zip(keep.Skip(1)).All(p => p.First.End < p.Second.Start));
        // 2.6 s between "is" and "great." becomes 0.8 s; lead-in and tail keep 0.4 s.
        Assert.Equal(4.6, Total(keep), 6);
        // Every kept word is still whole.
        Assert.All(Words.Where((_, i) => i is not (1 or 5)), w => Assert.Contains(keep, k => k.Start <= w.Start && w.End <= k.End));
    }

    [Fact]
    public void MapPlacesSourceTimesOnTheCutTimeline()
    {
        var keep = new List<(TimeSpan Start, TimeSpan End)> { (TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)), (TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(6)) };
        // 4.5 s is 0.5 s into the second range, after the first range's 1 s, so it maps to 1.5 s.
        Assert.Equal(TimeSpan.FromSeconds(1.5), TextCut.Map(keep, TimeSpan.FromSeconds(4.5)));
        // 3 s falls between kept ranges, so it has no place on the cut timeline and Map returns
        // null.
        Assert.Null(TextCut.Map(keep, TimeSpan.FromSeconds(3)));
    }
}
