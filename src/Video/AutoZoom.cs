using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Clip.Ai;
using Clip.Recording;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using Windows.Media.Editing;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Clip.Video;

/// Auto-Zoom: a "camera" that dollies in around the cursor during every click,
/// based on the session's recorded click log. Smooth in/out eased moves, a hold
/// around activity, holds again if another click lands while zoomed, and panning
/// only while zoomed. Applied as a per-frame transform over the recorded video.
public static class AutoZoom
{
    /// <summary>
    /// The source reader's special stream indexes for the first video and first audio stream,
    /// written as signed ints so they fit the int-typed stream variables and casts below.
    /// </summary>
    const int FirstVideo = unchecked((int)0xFFFFFFFC), FirstAudio = unchecked((int)0xFFFFFFFD);

    // ——— click log: persist, load ———

    public static string ClicksPath(string video) => Path.ChangeExtension(video, ".clicks.json");

    public static void SaveClicks(string video, IReadOnlyList<ClickEvent> clicks) =>
        File.WriteAllText(ClicksPath(video), JsonSerializer.Serialize(
            clicks.Select(c => new { t = c.At.TotalSeconds, X = c.X, Y = c.Y, Right = c.Right })));

    /// Video-relative (time-sec, x, y), ordered by time.
    public static List<(double t, double x, double y)> LoadClicks(string video)
    {
        var p = ClicksPath(video);
        var result = new List<(double t, double x, double y)>();
        if (!File.Exists(p)) return result;
        using var doc = JsonDocument.Parse(File.ReadAllText(p));
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            result.Add((e.GetProperty("t").GetDouble(),
                        e.GetProperty("X").GetDouble(), e.GetProperty("Y").GetDouble()));
        }
        return result.OrderBy(c => c.t).ToList();
    }

    // ——— the camera: zoom(t) and panned center(t), from the click log ———

    /// Default: every click dollies in to 1.8× over 0.45s, holds 1.6s after the
    /// last nearby click, then eases out over 0.6s; the window pans toward the
    /// cursor only while zoomed and is kept inside the frame.
    public static (double zoom, double cx, double cy) Camera(
        IReadOnlyList<(double t, double x, double y)> clicks, double t, int w, int h,
        double maxZoom = 1.8)
    {
        const double easeIn = 0.45, hold = 1.6, easeOut = 0.6;

        double zoom = 1, cx = w / 2.0, cy = h / 2.0;
        // group bursts of clicks (< holdGap apart) into one piece of activity
        var bursts = new List<List<(double t, double x, double y)>>();
        const double holdGap = 2.0;
        foreach (var c in clicks)
        {
            // A click joins the current burst when it lands within holdGap + 0.4 = 2.4s of that
            // burst's last click; otherwise it starts a new burst. Relies on clicks being ordered
            // by time, as LoadClicks returns them.
            if (bursts.Count > 0 && c.t - bursts[^1][^1].t < holdGap + 0.4)
                bursts[^1].Add(c);
            else bursts.Add([c]);
        }
        foreach (var b in bursts)
        {
            // The zoom starts easing in easeIn seconds before the first click, so the camera is
            // already at full zoom when the click lands. Example: first click at 10.0s, last at
            // 12.0s gives start 9.55, full zoom 10.0–13.6, and back to 1× at 14.2.
            double start = b[0].t - easeIn, end = b[^1].t + hold;
            if (t < start) continue;                             // not reached yet
            if (t > end + easeOut) continue;                       // long past this one
            double amt = t < b[0].t ? Smooth((t - start) / easeIn)
                       : t <= end   ? 1
                                    : 1 - Smooth((t - end) / easeOut);
            // zoom focus: between clicks inside the burst, glide to the newest click
            double fx = b[0].x, fy = b[0].y;
            for (int i = 0; i < b.Count; i++)
            {
                if (t < b[i].t) break;
                if (i + 1 < b.Count && t < b[i + 1].t)
                {
                    // The glide between two clicks lasts at least 0.3s, so clicks very close
                    // together don't snap the focus across the frame.
                    double g = Smooth(Math.Clamp((t - b[i].t) / Math.Max(0.3, b[i + 1].t - b[i].t), 0, 1));
                    fx = b[i].x + (b[i + 1].x - b[i].x) * g;
                    fy = b[i].y + (b[i + 1].y - b[i].y) * g;
                }
                else { fx = b[i].x; fy = b[i].y; }
            }
            zoom = 1 + (maxZoom - 1) * amt;
            cx = w / 2.0 + (fx - w / 2.0) * amt;
            cy = h / 2.0 + (fy - h / 2.0) * amt;
            // Only the first burst whose window covers t drives the camera; a later overlapping
            // burst is ignored until this one has ended.
            break;
        }
        // Clamping the center keeps the zoomed window (w/zoom by h/zoom) fully inside the frame.
        // At zoom 1 the window is the whole frame and the center is forced to the middle.
        double cw = w / zoom, ch = h / zoom;
        cx = Math.Clamp(cx, cw / 2, w - cw / 2);
        cy = Math.Clamp(cy, ch / 2, h - ch / 2);
        return (zoom, cx, cy);
    }

    /// <summary>
    /// Smoothstep, 3x² − 2x³, with zero slope at both ends so eases start and stop without a jolt;
    /// the input is clamped so callers may pass values outside 0–1.
    /// </summary>
    static double Smooth(double x) { x = Math.Clamp(x, 0, 1); return x * x * (3 - 2 * x); }

    // ——— render: decode → camera-transformed frames → MP4 ———

    public unsafe delegate void FrameFn(byte* src, int stride, int w, int h, byte[] dst, double t);

    /// Applies the click-following camera to every frame of `inPath` and writes
    /// the result to `outPath`.
    public static unsafe void Render(string inPath, string outPath,
        IReadOnlyList<(double t, double x, double y)> clicks, IProgress<double>? progress = null) =>
        Remux(inPath, outPath, (src, stride, w, h, dst, t) =>
        {
            var (z, cx, cy) = Camera(clicks, t, w, h, 1.8);
            Transform(src, stride, w, h, dst, z, cx, cy);
        }, progress);

    /// Decode each frame as a frozen picture with its time in seconds; return false to stop.
    public static unsafe void ReadFrames(string inPath, Func<System.Windows.Media.Imaging.BitmapSource, double, bool> onFrame)
    {
        using var stop = new CancellationTokenSource();
        try
        {
            ReadFrames(inPath, (src, stride, w, h, dst, t) =>
            {
                // RGB32 leaves the fourth byte undefined, so the picture is read as opaque BGR.
                var bmp = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, (nint)src, stride * h, stride);
                bmp.Freeze();
                if (!onFrame(bmp, t)) stop.Cancel();
            }, null, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// Decode each frame; the callback fills `dst` (W*H BGRA, tightly packed).
    /// Progress is 0-1 by frame timestamp over the duration. Cancel via `ct`.
    public static unsafe void ReadFrames(string inPath, FrameFn onFrame,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        MediaFactory.MFStartup();
        try
        {
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(inPath, attrs);
            try { reader.SetStreamSelection(FirstAudio, false); } catch { }
            using (var m = MediaFactory.MFCreateMediaType())
            {
                m.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                m.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(FirstVideo, m);
            }
            using var vType = reader.GetCurrentMediaType(FirstVideo);
            ulong size = vType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // FrameSize packs width in the high 32 bits and height in the low 32 bits.
            int w = (int)(size >> 32), h = (int)(size & 0xFFFFFFFF);

            double dur = 0;
            // Duration is reported in 100 ns units; index −1 addresses the media source itself.
            // When it can't be read, dur stays 0 and no progress is reported.
            try { dur = Convert.ToDouble(reader.GetPresentationAttribute(
                unchecked((SourceReaderIndex)(-1)), PresentationDescriptionAttributeKeys.Duration).Value) / 1e7; }
            catch { }
            var dst = new byte[w * h * 4];

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                using var sample = reader.ReadSample((SourceReaderIndex)FirstVideo, SourceReaderControlFlag.None,
                    out _, out var flags, out long at);
                // A null sample without end-of-stream (for example a gap) is skipped rather than
                // treated as the end.
                if (sample == null) { if (flags.HasFlag(SourceReaderFlag.Endofstream)) return; continue; }
                using var buf = sample.ConvertToContiguousBuffer();
                buf.Lock(out nint p, out _, out int len);
                // The row stride is derived from the locked buffer length divided by the height,
                // since the contiguous buffer may carry row padding.
                try { onFrame((byte*)p, len / Math.Max(1, h), w, h, dst, at / 1e7); }
                finally { buf.Unlock(); }
                if (dur > 0 && progress != null) progress.Report(Math.Min(1, (at / 1e7) / dur));
                if (flags.HasFlag(SourceReaderFlag.Endofstream)) break;
            }
        }
        finally { MediaFactory.MFShutdown(); }
    }

    /// Decode frame by frame (BGRA), modify every frame through `frame`, and
    /// write it to a new MP4 together with the original's audio (decoded to
    /// 16-bit PCM and interleaved up to each frame's time); `sound` may change
    /// each block of PCM (samples, time, rate, channels) before it is written.
    public static unsafe void Remux(string inPath, string outPath, FrameFn frame,
        IProgress<double>? progress = null, Action<short[], TimeSpan, int, int>? sound = null)
    {
        MediaFactory.MFStartup();
        try
        {
            using var attrs = MediaFactory.MFCreateAttributes(2);
            attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
            using var reader = MediaFactory.MFCreateSourceReaderFromURL(inPath, attrs);

            using (var m = MediaFactory.MFCreateMediaType())
            {
                m.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                m.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(FirstVideo, m);
            }
            using var vType = reader.GetCurrentMediaType(FirstVideo);
            ulong size = vType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            int w = (int)(size >> 32), h = (int)(size & 0xFFFFFFFF);
            ulong rate = vType.GetUInt64(MediaTypeAttributeKeys.FrameRate);
            // FrameRate is a numerator/denominator pair in the high and low halves. Example:
            // 30000/1001 rounds to 30. The result is never below 1, even with a zero denominator.
            int fps = Math.Max(1, (int)Math.Round((double)(rate >> 32) / Math.Max(1UL, rate & 0xFFFFFFFF)));

            bool hasAudio = true;
            int aRate = 48000, aChan = 2;
            // If the file has no audio stream, or it can't be decoded to 16-bit PCM, the output is
            // written video-only.
            try
            {
                using (var m = MediaFactory.MFCreateMediaType())
                {
                    m.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    m.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                    m.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    reader.SetCurrentMediaType(FirstAudio, m);
                    using var actual = reader.GetCurrentMediaType(FirstAudio);
                    aRate = (int)actual.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
                    aChan = (int)actual.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels);
                }
            }
            catch { hasAudio = false; }

            double dur = 0;
            try { dur = Convert.ToDouble(reader.GetPresentationAttribute(
                unchecked((SourceReaderIndex)(-1)), PresentationDescriptionAttributeKeys.Duration).Value) / 1e7; }
            catch { }

            // The output dimensions are rounded down to even numbers (1921 → 1920), while frames
            // are still produced at the full source size and written with a w*4 stride.
            using var sink = new Clip.Recording.Mp4Writer(outPath, w & ~1, h & ~1, fps, hasAudio, aRate, aChan);
            var dst = new byte[w * h * 4];

            bool videoDone = false, audioDone = !hasAudio;
            while (!videoDone || !audioDone)
            {
                // Video drives the loop; the audio stream is read directly only after the video
                // has ended, to drain the remaining audio.
                int stream = videoDone ? FirstAudio : FirstVideo;
                using var sample = reader.ReadSample((SourceReaderIndex)stream, SourceReaderControlFlag.None,
                    out _, out var flags, out long stampTicks);
                if (flags.HasFlag(SourceReaderFlag.Endofstream) || sample == null)
                {
                    if (flags.HasFlag(SourceReaderFlag.Endofstream)) { if (stream == FirstVideo) videoDone = true; else audioDone = true; }
                    // A final sample can arrive together with the end-of-stream flag; that sample
                    // is still written, and only a null sample is skipped.
                    if (sample == null) continue;
                }
                using var buf = sample!.ConvertToContiguousBuffer();
                buf.Lock(out nint p, out _, out int len);
                try
                {
                    var stamp = TimeSpan.FromTicks(stampTicks);
                    if (stream == FirstVideo)
                    {
                        frame((byte*)p, len / Math.Max(1, h), w, h, dst, stamp.TotalSeconds);
                        sink.WriteVideo(dst, w * 4, 0, 0, stamp, TimeSpan.FromSeconds(1.0 / fps));
                        if (dur > 0 && progress != null) progress.Report(Math.Min(1, stamp.TotalSeconds / dur));
                        // keep the audio interleaved: pull it up to this frame's time
                        while (!audioDone)
                        {
                            using var aSample = reader.ReadSample((SourceReaderIndex)FirstAudio, SourceReaderControlFlag.None,
                                out _, out var aFlags, out long aTicks);
                            if (aFlags.HasFlag(SourceReaderFlag.Endofstream) || aSample == null)
                            {
                                if (aFlags.HasFlag(SourceReaderFlag.Endofstream)) audioDone = true;
                                if (aSample == null) break;
                            }
                            using var aBuf = aSample!.ConvertToContiguousBuffer();
                            aBuf.Lock(out nint ap, out _, out int aLen);
                            try
                            {
                                // aLen is in bytes; each 16-bit sample takes 2 of them.
                                var aPcm = new short[aLen / 2];
                                Marshal.Copy(ap, aPcm, 0, aPcm.Length);
                                sound?.Invoke(aPcm, TimeSpan.FromTicks(aTicks), aRate, aChan);
                                sink.WriteAudio(aPcm, aPcm.Length, TimeSpan.FromTicks(aTicks));
                            }
                            finally { aBuf.Unlock(); }
                            // Audio is pulled until the first chunk stamped past this frame, so
                            // the audio runs at most one chunk ahead of the video.
                            if (aTicks > stampTicks) break;
                        }
                    }
                    else
                    {
                        var pcm = new short[len / 2];
                        Marshal.Copy(p, pcm, 0, pcm.Length);
                        sound?.Invoke(pcm, stamp, aRate, aChan);
                        sink.WriteAudio(pcm, pcm.Length, stamp);
                    }
                }
                finally { buf.Unlock(); }
            }
            sink.Finish();
        }
        finally { MediaFactory.MFShutdown(); }
    }

    static unsafe void Transform(byte* src, int stride, int w, int h, byte[] dst, double z, double cx, double cy)
    {
        // The stride is never allowed to fall below a tightly packed row, which protects against a
        // zero or short stride derived from the buffer length.
        if (stride < w * 4) stride = w * 4;
        // At zoom 1 the source maps 1:1 onto the destination, so rows are copied directly.
        if (z <= 1.001)
        {
            // No bilinear blend at the identity; just copy.
            fixed (byte* d = dst)
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy(src + (long)y * stride, d + (long)y * w * 4, w * 4, w * 4);
            return;
        }
        double cw = w / z, ch = h / z;
        double x0 = cx - cw / 2, y0 = cy - ch / 2;
        // A pointer can't be captured in a lambda, so it is passed into the parallel rows as an
        // integer address.
        long srcAddr = (long)src;
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            byte* s = (byte*)srcAddr;
            // Pixel-center mapping: destination pixel y samples source row y0 + (y+0.5)/z − 0.5.
            double srcY = y0 + (y + 0.5) / z - 0.5;
            // Clamping to h−2 (and to w−2 below) keeps the 2×2 neighbourhood p0..p3 inside the
            // frame. Frames narrower or shorter than 2 pixels aren't handled.
            int y1 = (int)Math.Clamp(srcY, 0, h - 2);
            double fy = Math.Clamp(srcY - y1, 0, 1);
            for (int x = 0; x < w; x++)
            {
                double srcX = x0 + (x + 0.5) / z - 0.5;
                int x1 = (int)Math.Clamp(srcX, 0, w - 2);
                double fx = Math.Clamp(srcX - x1, 0, 1);
                byte* p0 = s + (long)y1 * stride + x1 * 4, p1 = p0 + 4, p2 = p0 + stride, p3 = p2 + 4;
                int o = (y * w + x) * 4;
                for (int c = 0; c < 3; c++)
                    dst[o + c] = (byte)((p0[c] * (1 - fx) + p1[c] * fx) * (1 - fy)
                                      + (p2[c] * (1 - fx) + p3[c] * fx) * fy);
                // Alpha is forced opaque; only the three colour channels are interpolated.
                dst[o + 3] = 255;
            }
        });
    }

    // ——— audio silent-stretch cut: keep the speech segments (+ padding) ———

    /// Removes every pause of at least `minSilence` from `video`, keeping each
    /// speech segment with `pad` seconds of slack (`tightenTo`, when given, is the
    /// length a removed pause is cut down to: half of it on each side). Returns the new file's path
    /// (video sibling with " (no pauses)" suffix), rendered via KeepRangesAsync.
    public static async Task<string> CutSilencesAsync(string video, IReadOnlyList<TranscriptSegment> segs,
                                                      double minSilence = 1.2, double pad = 0.25, double? tightenTo = null)
    {
        if (tightenTo is { } to) pad = to / 2;
        var src = await StorageFile.GetFileFromPathAsync(video);
        var clip = await MediaClip.CreateFromFileAsync(src);
        var duration = clip.OriginalDuration;

        var keep = new List<(TimeSpan Start, TimeSpan End)>();
        var spoken = TimeSpan.MinValue;
        foreach (var s in segs.OrderBy(s => s.Start).Where(s => s.Start < duration))
        {
            // Each speech segment is widened by pad on both sides and clamped to [0, duration].
            var start = TimeSpan.FromSeconds(Math.Max(0, s.Start.TotalSeconds - pad));
            var end = TimeSpan.FromSeconds(Math.Min(duration.TotalSeconds, s.End.TotalSeconds + pad));
            // Merge overlapping/adjacent keeps so we don't stutter.
            bool merge = keep.Count > 0 && (s.Start - spoken < TimeSpan.FromSeconds(minSilence) || start <= keep[^1].End);
            if (s.End > spoken) spoken = s.End;
            if (merge)
            {
                // When the pause after the previous speech is shorter than minSilence, the two merge;
                // the end takes whichever is later, since segments may overlap.
                keep[^1] = (keep[^1].Start, end > keep[^1].End ? end : keep[^1].End);
            }
            else keep.Add((start, end));
        }
        if (keep.Count == 0) throw new InvalidOperationException("No speech found to keep.");

        // Ranges of 100 ms or less are dropped, which can leave the list empty; KeepRangesAsync
        // then throws.
        return await KeepRangesAsync(video, keep.Where(k => k.End - k.Start > TimeSpan.FromMilliseconds(100)).ToList(), "no pauses");
    }

    /// Builds a new MP4 from the given time ranges (kept in order, concatenated),
    /// sibling with " (<suffix>)". Ranges are clamped to the video; throws when
    /// nothing is left to keep.
    public static async Task<string> KeepRangesAsync(string video, IReadOnlyList<(TimeSpan Start, TimeSpan End)> keep, string suffix)
    {
        var src = await StorageFile.GetFileFromPathAsync(video);
        var probed = await MediaClip.CreateFromFileAsync(src);
        var duration = probed.OriginalDuration;

        // Each kept range → a fresh MediaClip we TrimTimeFromStart/End.
        var clips = new MediaComposition();
        foreach (var (Start, End) in keep)
        {
            var s = Start < TimeSpan.Zero ? TimeSpan.Zero : Start;
            var e = End > duration ? duration : End;
            // Ranges shorter than 40 ms after clamping are skipped.
            if (e - s < TimeSpan.FromMilliseconds(40)) continue;
            var piece = await MediaClip.CreateFromFileAsync(src);
            piece.TrimTimeFromStart = s;
            // TrimTimeFromEnd counts back from the end of the file, so it is the duration minus
            // the range end.
            piece.TrimTimeFromEnd = duration - e;
            clips.Clips.Add(piece);
        }
        if (clips.Clips.Count == 0) throw new InvalidOperationException("Nothing left to keep.");

        var dir = Path.GetDirectoryName(video)!;
        var baseName = Path.GetFileNameWithoutExtension(video);
        var output = Path.Combine(dir, $"{baseName} ({suffix}).mp4");
        // An existing file is never overwritten: " 2", " 3", … are added to the name until it is
        // unused.
        for (int n = 2; File.Exists(output); n++) output = Path.Combine(dir, $"{baseName} ({suffix} {n}).mp4");

        // Pre-create the empty output file the render target API expects.
        File.WriteAllBytes(output, []);
        var outFile = await StorageFile.GetFileFromPathAsync(output);
        var failure = await clips.RenderToFileAsync(outFile, MediaTrimmingPreference.Precise).AsTask();
        if (failure != TranscodeFailureReason.None)
            throw new IOException($"Render failed: {failure}");

        return output;
    }
}
