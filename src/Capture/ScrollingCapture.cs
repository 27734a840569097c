using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>
/// Scrolling screenshot: scroll the region under the pointer, capture as it goes, and stitch
/// the frames together by matching overlapping rows. Rows pinned to the viewport (headers and
/// footers) are taken once: the header from the first frame, the footer from the last.
/// Vertical scrolling is tried first; if the page did not move, the wheel is turned sideways
/// and the frames are transposed so the same machinery stitches them.
/// </summary>
public static class ScrollingCapture
{
    /// <summary>Stitcher trace, for the CLI drivers to print.</summary>
    internal static System.Action<string>? Diagnostics;
    // ---------------------------------------------------------------- win32

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize; public Native.RECT rcMonitor; public Native.RECT rcWork; public uint dwFlags;
    }

    // A mouse wheel message goes to the window under the POINTER, not the one with the focus,
    // so synthesising notches (SendInput) moves the page only if the pointer is over it.
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public MOUSEINPUT mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy, mouseData;
        public uint dwFlags, time;
        public nint extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, INPUT[] inputs, int size);

    /// <summary>Send one synthetic horizontal mouse wheel step.</summary>
    internal static void HWheel(int delta)
    {
        var input = new INPUT
        {
            type = 0, // INPUT_MOUSE
            mi = new MOUSEINPUT { mouseData = delta, dwFlags = 0x1000 }, // MOUSEEVENTF_HWHEEL
        };
        // SendInput returns the number of events it inserted; anything other than 1 means the
        // notch was not delivered.
        if (SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>()) != 1)
            throw new InvalidOperationException(
                $"Windows rejected the scroll input (error {Marshal.GetLastWin32Error()}).");
    }

    /// <summary>Send one synthetic vertical mouse wheel step.</summary>
    internal static void Wheel(int delta)
    {
        var input = new INPUT
        {
            type = 0, // INPUT_MOUSE
            mi = new MOUSEINPUT { mouseData = delta, dwFlags = 0x0800 }, // MOUSEEVENTF_WHEEL (vertical)
        };
        if (SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>()) != 1)
            throw new InvalidOperationException(
                $"Windows rejected the scroll input (error {Marshal.GetLastWin32Error()}).");
    }

    // ----------------------------------------------------------------- run

    /// <summary>
    /// Capture <paramref name="region"/> repeatedly while scrolling, then stitch.
    /// <paramref name="maxHeight"/> bounds the stitched image so a page that never stops growing
    /// can't exhaust memory. All of the waiting is cancellable.
    /// </summary>
    public static async Task<BitmapSource> RunAsync(
        Int32Rect region, IProgress<string>? progress, CancellationToken ct = default,
        int maxSteps = 80, int maxHeight = 30_000)
    {
        // The pixel offset of the region inside the captured (monitor-sized) frame.
        var session = WgcSessionForRegion(ref region, out int ox, out int oy);
        try
        {
            FrameData? latest = null; long seq = 0;
            // The handler may run off the UI thread; the counter is bumped atomically, and
            // `latest` is swapped as a single reference.
            session.FrameArrived += f => { latest = f; Interlocked.Increment(ref seq); };
            session.Start(false, 0f);
            // give WGC a moment to deliver something to scroll past
            await Task.Delay(250, ct);

            // The wheel message goes to the window under the pointer, so park the pointer over
            // the region for the run and put it back afterwards.
            GetCursorPos(out var oldCursor);
            SetCursorPos(region.X + region.Width / 2, region.Y + region.Height / 2);
            Activate(region);
            try
            {
            if (CurrentFrame() == null)
                throw new InvalidOperationException("No frames from screen capture.");

            var (vertical, verticalMoved) = await StitchWithReScroll(horizontal: false);
            // A cancelled run returns the vertical strip as it stands instead of trying the other
            // axis.
            if (verticalMoved || ct.IsCancellationRequested) return vertical;

            progress?.Report("Trying to scroll sideways…");
            var (horizontalStrip, sidewaysMoved) = await StitchWithReScroll(horizontal: true);
            // If neither axis moved, the vertical result is returned; it is then just the first
            // frame.
            return sidewaysMoved ? horizontalStrip : vertical;
            }
            finally { SetCursorPos(oldCursor.X, oldCursor.Y); }

            // The latest captured frame, cropped to the region; null before the first frame.
            Frame? CurrentFrame() =>
                latest is { } data ? Crop(data, ox, oy, region.Width, region.Height) : null;

            // The first frame that stayed the same for several polls, or the last one seen after
            // a timeout. A stable frame equal to `previous` is only accepted after a short grace
            // period, so a caller can wait for the page to move on from the frame it last used.
            async Task<Frame?> WaitForStable(ulong previous)
            {
                var sw = Stopwatch.StartNew();
                Frame? last = null;
                ulong lastHash = 0;
                int same = 0;
                while (sw.ElapsedMilliseconds < 3000)
                {
                    await Task.Delay(60, ct);
                    if (CurrentFrame() is not { } frame) continue;
                    ulong h = Hash(frame);
                    // The streak restarts at zero on any change, so a page still animating keeps
                    // the loop waiting until the 3000 ms limit, which then returns whatever was
                    // seen last.
                    same = last != null && h == lastHash ? same + 1 : 0;
                    last = frame; lastHash = h;
                    // A frame counts as stable after three polls in a row with the same hash,
                    // about 180 ms at 60 ms a poll. If it still equals `previous`, it is accepted
                    // only after 900 ms, so a page that never moved ends the wait instead of
                    // spinning for the full 3 s.
                    if (same >= 3 && (h != previous || sw.ElapsedMilliseconds > 900))
                        return frame;
                }
                return last;
            }

            // Scroll along one axis and stitch; also reports whether the page moved at all.
            async Task<(BitmapSource strip, bool moved)> StitchWithReScroll(bool horizontal)
            {
                // Passing 0 as `previous` means any stable frame is taken at once. The fallback to
                // the current frame covers a 3 s wait that saw no frame; RunAsync has already
                // checked that one exists.
                var first = Orient(await WaitForStable(previous: 0) ?? CurrentFrame()!);
                // SOLVIVAN_SCROLL_DUMP=<dir>: save each captured frame (axis-prefixed) for
                // step-through diagnosis.
                if (Environment.GetEnvironmentVariable("SOLVIVAN_SCROLL_DUMP") is { Length: > 0 } dir)
                {
                    try
                    {
                        var f0 = CurrentFrame()!;
                        File.WriteAllBytes(Path.Combine(dir, "first-" + (horizontal ? "h" : "v") + ".png"),
                            Clip.Model.ClipFile.EncodePng(BitmapSource.Create(f0.Width, f0.Height, 96, 96,
                                PixelFormats.Bgra32, null, f0.Px, f0.Width * 4)));
                    }
                    catch { /* diagnostics are best-effort */ }
                }
                var stitcher = new Stitcher(first);
                bool moved = false;
                int notches = 3;
                int stalls = 0;
                int delta = 120;
                // WaitForStable hashes frames as captured; orienting `first` again turns it back.
                ulong prevHash = Hash(Orient(first));

                // Both limits are checked before each step, so the final height can go past
                // maxHeight by up to one step's worth of rows.
                for (int step = 0; step < maxSteps && stitcher.Height < maxHeight; step++)
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        var (mx, my) = AimAt(stitcher, horizontal);
                        // Re-aimed every step, because MovingCentre can change once the stitcher
                        // has measured which strips scroll.
                        SetCursorPos(mx, my);          // aim at the moving part of the page

                        for (int i = 0; i < notches; i++)
                        {
                            Spin(1);
                            await Task.Delay(16, ct);
                        }

                        var raw = await WaitForStable(prevHash);
                        // Null only when no frame arrived at all within the 3 s wait.
                        if (raw == null) break;
                        var cur = Orient(raw);

                        // per-step frame dump (axis-prefixed), filename preserves absolute step
                        if (Environment.GetEnvironmentVariable("SOLVIVAN_SCROLL_DUMP") is { Length: > 0 } dumpDir)
                        {
                            try
                            {
                                File.WriteAllBytes(Path.Combine(dumpDir, $"frame-{(horizontal ? "h" : "v")}{step:00}.png"),
                                    Clip.Model.ClipFile.EncodePng(BitmapSource.Create(raw.Width, raw.Height, 96, 96,
                                        PixelFormats.Bgra32, null, raw.Px, raw.Width * 4)));
                            }
                            catch { /* diagnostics are best-effort */ }
                        }

                        progress?.Report(horizontal
                            ? $"Scrolling sideways… {stitcher.Height} px"
                            : $"Scrolling… {stitcher.Height} px");

                        bool added = stitcher.Add(cur);
                        Diagnostics?.Invoke($"{(horizontal ? "h" : "v")}step {step}: notches={notches}×{delta} added={added} shift={stitcher.LastShift} score={stitcher.LastScore:0.00} chrome={stitcher.LastTop}/{stitcher.LastBottom} sticky={stitcher.LastSticky} aim={stitcher.MovingCentre:0.00} height={stitcher.Height}");
                        if (added)
                        {
                            moved = true;
                            stalls = 0;
                            prevHash = Hash(raw);
                            // Size the next run of notches so the page moves a little under half
                            // of the free band, keeping an overlap with the next frame.
                            int freeBand = cur.Height - stitcher.LastTop - stitcher.LastBottom;
                            // Example: 3 notches moved the page 180 rows, so one notch is 60 rows.
                            // With a free band of 600 rows, 600 × 0.45 / 60 = 4.5 gives 4 notches,
                            // within the cap of min(15, 3 × 2) = 6.
                            double perNotch = (double)stitcher.LastShift / notches;
                            if (perNotch > 0)
                                notches = Math.Clamp((int)(freeBand * 0.45 / perNotch), 1, Math.Min(15, notches * 2));
                        }
                        else if (stitcher.LastNoMove)
                        {
                            // Two identical frames in a row after scrolling are taken as the end
                            // of the page.
                            if (++stalls >= 2) break;   // the page has stopped responding
                        }
                        else
                        {
                            // The page moved but the frame could not be matched: scroll back
                            // without stitching and retry with fewer notches, then a smaller
                            // wheel delta, before giving up.
                            var (bx, by) = AimAt(stitcher, horizontal);
                            SetCursorPos(bx, by);
                            for (int i = 0; i < notches; i++)
                            {
                                Spin(-1);
                                await Task.Delay(16, ct);
                            }
                            // Wait for the page to leave the unmatched frame, so the next step
                            // does not start from where the rejected scroll left it.
                            await WaitForStable(Hash(raw));
                            // Back off in order: halve the notches down to 1, then halve the wheel
                            // delta from 120 down to 15. Only after that do failures count toward
                            // the limit of four.
                            if (notches > 1) { notches = Math.Max(1, notches / 2); continue; }
                            if (delta > 15) { delta /= 2; continue; }
                            if (++stalls >= 4) break;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                }

                var strip = stitcher.Result();
                return (horizontal ? TransposeBitmap(strip) : strip, moved);

                // Sideways frames are transposed so rows always run along the scroll direction.
                Frame Orient(Frame f) => horizontal ? Transpose(f) : f;

                // One wheel notch forward (sign 1) or back (sign -1) along the current axis.
                void Spin(int sign)
                {
                    // Vertical wheel deltas are sent negated because a positive WHEEL delta
                    // scrolls up, while a positive HWHEEL delta scrolls right. With sign 1 both
                    // directions move forward.
                    if (horizontal) HWheel(sign * delta);
                    else Wheel(-sign * delta);
                }
            }
            // Which part to aim the pointer at: across the scroll axis, where the strips that
            // moved sit; aiming at a still header or footer scrolls nothing at all.

            (int X, int Y) AimAt(Stitcher s, bool horizontal)
            {
                double f = s.MovingCentre ?? 0.5;   // 0..1 across the axis being scrolled
                return horizontal
                    ? (region.X + region.Width / 2, region.Y + (int)(region.Height * f))
                    : (region.X + (int)(region.Width * f), region.Y + region.Height / 2);
            }
        }
        finally { if (session != null) session.Dispose(); }
    }

    /// <summary>
    /// Bring the top-level window under the centre of the region to the foreground, unless it
    /// belongs to this process.
    /// </summary>
    private static void Activate(Int32Rect r)
    {
        var child = WindowFromPoint(new POINT { X = r.X + r.Width / 2, Y = r.Y + r.Height / 2 });
        if (child == IntPtr.Zero) return;
        // GA_ROOT walks from the child control up to its top-level window, which is the one that
        // can be brought to the foreground.
        var top = GetAncestor(child, Native.GA_ROOT);      // the overlapped window itself
        GetWindowThreadProcessId(top, out uint pid);
        if (top != IntPtr.Zero && pid != (uint)Environment.ProcessId)
            SetForegroundWindow(top);                      // our own = nothing to activate
    }

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out System.Drawing.Point p);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(POINT p);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr h, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    /// <summary>
    /// The monitor under the region, as a WGC session, plus the region's pixel offset inside
    /// that monitor so frames can be cropped correctly.
    /// </summary>
    private static WgcSession WgcSessionForRegion(ref Int32Rect r, out int ox, out int oy)
    {
        IntPtr monitor = MonitorFromPoint(new POINT { X = r.X + r.Width / 2, Y = r.Y + r.Height / 2 },
            2 /* MONITOR_DEFAULTTONEAREST */);
        // GetMonitorInfo requires cbSize to be set before the call.
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref mi);
        // The offset is relative to the monitor's top-left corner, because WGC frames start at the
        // monitor origin and not at the virtual-screen origin.
        // A region reaching onto another monitor is cut at this monitor's edges.
        int left = Math.Max(r.X, mi.rcMonitor.Left), top = Math.Max(r.Y, mi.rcMonitor.Top);
        r = new Int32Rect(left, top, Math.Max(1, Math.Min(r.X + r.Width, mi.rcMonitor.Right) - left),
            Math.Max(1, Math.Min(r.Y + r.Height, mi.rcMonitor.Bottom) - top));
        ox = left - mi.rcMonitor.Left;
        oy = top - mi.rcMonitor.Top;
        return WgcSession.ForMonitor(monitor);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFO mi);

    // -------------------------------------------------------------- frames

    /// <summary>A rectangle of BGRA pixels, row-major, no padding.</summary>
    public sealed record Frame(int Width, int Height, byte[] Px);

    /// <summary>Swap x and y (used to scroll sideways and reuse the vertical machinery).</summary>
    public static Frame Transpose(Frame f)
    {
        var px = new byte[f.Px.Length];
        for (int y = 0; y < f.Height; y++)
            for (int x = 0; x < f.Width; x++)
                Buffer.BlockCopy(f.Px, (y * f.Width + x) * 4, px, (x * f.Height + y) * 4, 4);
        return new Frame(f.Height, f.Width, px);
    }

    private static BitmapSource TransposeBitmap(BitmapSource b)
    {
        var f = Transpose(FromBitmap(b));
        var bmp = BitmapSource.Create(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null, f.Px, f.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    private static ulong Hash(Frame f)
    {
        // This is an FNV-1a style hash over every 64th byte, which is the blue channel of every
        // 16th pixel. It is cheap enough to run on each 60 ms poll, but small changes between
        // sampled bytes go unnoticed.
        ulong h = 1469598103934665603;
        for (int i = 0; i < f.Px.Length; i += 64)
        {
            h ^= f.Px[i];
            h *= 1099511628211;
        }
        return h;
    }

    /// <summary>Copy a sub-rectangle out of a WGC frame to the top-left.</summary>
    public static Frame Crop(FrameData f, int x, int y, int w, int h)
    {
        // Width and height are clamped so a region that runs past the frame's right or bottom edge
        // yields a smaller frame rather than an out-of-range read.
        w = Math.Min(w, f.Width - x); h = Math.Min(h, f.Height - y);
        var px = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(f.Pixels, ((y + row) * f.Width + x) * 4, px, row * w * 4, w * 4);
        return new Frame(w, h, px);
    }

    public static Frame FromBitmap(BitmapSource b)
    {
        var conv = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
        var px = new byte[conv.PixelWidth * conv.PixelHeight * 4];
        conv.CopyPixels(px, conv.PixelWidth * 4, 0);
        return new Frame(conv.PixelWidth, conv.PixelHeight, px);
    }

    // ------------------------------------------------------------ stitching

    /// <summary>
    /// Builds the final image frame by frame and exposes what it measured at each step
    /// (shift, match score, header/footer size, where the moving content is), so the run
    /// can steer the wheel by measurement.
    /// </summary>
    public sealed class Stitcher
    {
        private readonly List<byte[]> _rows = new();     // content rows between header and footer, top→bottom
        private readonly int _w;
        private readonly Frame _first;
        private Frame _prev;
        private int _header = -1, _footer;
        public bool LastSticky;
        private const int Strips = 12;
        private int _scrollbar;                  // columns of drawn scrollbar, trimmed on output
        private Frame? _footerFrame;      // most recent frame; its footer holds the real end
        public int LastShift;            // rows of newly revealed content
        public int LastTop;              // rows pinned at the top in the last match
        public int LastBottom;           // rows pinned at the bottom in the last match
        public bool LastNoMove;          // last Add() found the two frames identical
        public double LastScore;         // quality of that match

        public Stitcher(Frame first) { _first = first; _prev = first; _w = first.Width; }

        /// <summary>
        /// Before the first accepted Add, the height is just the first frame's height; after that
        /// it is header, collected rows and footer.
        /// </summary>
        public int Height => _rows.Count == 0 ? _first.Height : _header + _rows.Count + _footer;

        private static ulong RowHash(Frame f, int y)
        {
            ulong h = 1469598103934665603;
            // The rightmost 24 columns are left out of the row hash so a scrollbar thumb that
            // moves does not make otherwise equal rows differ. At least 4 columns are always
            // hashed.
            int sw = Math.Max(4, f.Width - 24);          // 24px for the scrollbar
            int o = y * f.Width * 4;
            for (int x = o; x < o + sw * 4; x += 4) // same columns for both rows
            {
                // Alpha is ignored; only blue, green and red enter the hash.
                h ^= (uint)(f.Px[x] | f.Px[x + 1] << 8 | f.Px[x + 2] << 16);
                h *= 1099511628211;
            }
            return h;
        }

        /// <summary>False when the frame was rejected (odd size, or nothing to add).</summary>
        public bool Add(Frame cur)
        {
            // A frame whose size changed, for example after a window resize, cannot be matched row
            // for row and is rejected.
            if (cur.Width != _w || cur.Height != _prev.Height) return false;
            int H = cur.Height;
            var a = new ulong[H]; var b = new ulong[H];
            for (int y = 0; y < H; y++) { a[y] = RowHash(_prev, y); b[y] = RowHash(cur, y); }

            // Headers/footers: rows pinned to the viewport are identical in both frames.
            int frozenH = 0; while (frozenH < H && a[frozenH] == b[frozenH]) frozenH++;
            // The footer scan stops at H − frozenH so header and footer never claim the same rows.
            int frozenF = 0; while (frozenF < H - frozenH && a[H - 1 - frozenF] == b[H - 1 - frozenF]) frozenF++;
            LastNoMove = frozenH == H;
            if (LastNoMove) return false;

            // Example: with H = 800, each band is capped at 280 rows, leaving at least 240 rows
            // for matching even if more rows looked frozen.
            int header = Math.Min(frozenH, (int)(H * 0.35));  // never freeze too much, or there is nothing left
            int footer = Math.Min(frozenF, (int)(H * 0.35));
            int free = H - header - footer;
            // With fewer than 8 free rows, the shift search below has too few candidates to be
            // meaningful.
            if (free < 8) return false;

            if (_header < 0)                                       // first frame fixes the chrome
            {
                _header = header; _footer = footer;
                // The first accepted Add seeds the content with the whole free band of the first
                // frame; later Adds append only newly revealed rows.
                for (int y = header; y < H - footer; y++) _rows.Add(Row(_prev, y));
            }

            // Find the shift with the best share of agreeing rows; the first perfect match wins.
            int best = 0, bestCount = 0; double bestScore = 0;
            // Shift s means row y of `cur` should equal row y + s of `prev`, i.e. the content
            // moved up by s. Shifts stop 5 short of the band so at least 5 rows are compared.
            for (int shift = 1; shift < free - 4; shift++)
            {
                int match = free - shift, count = 0;
                for (int y = 0; y < match; y++)
                    if (b[header + y] == a[header + shift + y]) count++;
                double q = (double)count / match;
                // Shifts are tried in ascending order, so on equal scores the smaller shift
                // already held is kept.
                if (q > bestScore + 1e-9 || (Math.Abs(q - bestScore) < 1e-9 && shift < best))
                    { bestScore = q; best = shift; }
                if (q == 1) break;
            }

            LastShift = best; LastScore = bestScore;
            LastTop = header; LastBottom = footer;

            LastSticky = false;
            // A score below 0.85 usually means sticky or independently moving parts spoil
            // whole-row matches, so the strip vote takes over.
            if (bestScore < 0.85 || best == 0)
            {
                // No usable whole-row overlap: let each vertical strip vote on the shift, and
                // mask the strips that did not follow the winning shift.
                (int shift, double score, bool[]? still, uint background)? strips = StripShift(cur, header, free);
                if (strips is null) return false;
                int rowShift = strips.Value.shift;
                LastShift = rowShift;
                LastScore = strips.Value.score;
                LastSticky = true;

                bool[]? mask = strips.Value.still;
                // Only the bottom `rowShift` rows of the free band are new, and each is masked
                // strip by strip.
                for (int y = header + free - rowShift; y < header + free; y++)
                {
                    _rows.Add(Masked(_prev, cur, y, mask, strips.Value.background));
                }
                _prev = cur; _footerFrame = cur;
                return true;
            }

            // Scrollbar: measure how many right-hand columns keep changing, to trim on output.
            DetectScrollbar(_prev, cur, header, free, best);

            // The last `best` rows of the free band of `cur` are exactly the content the previous
            // frame did not show.
            for (int y = header + free - best; y < header + free; y++) _rows.Add(Row(cur, y));
            _prev = cur; _footerFrame = cur;
            return true;
        }

        /// <summary>
        /// Where across the frame the strips that moved with the page sit, as a fraction of
        /// the width; null when none did.
        /// </summary>
        public double? MovingCentre { get; private set; }

        // Split the free band into vertical strips, let every strip that changed vote on its
        // own shift, and return the winning shift, its average score, which strips did not
        // follow it, and the page colour. Null when too few strips agree. Rows near the top
        // of each compared band are skipped, at most a fifth of the band.
        private (int shift, double score, bool[] still, uint background)? StripShift(Frame cur, int top, int band)
        {
            // The skip is at most a fifth of the band, or a third of the compared rows when fewer
            // are compared.
            int Skip(int dp) => Math.Min(band / 5, dp / 3);
            int width = Math.Max(12, _w - 24);
            int strip = width / Strips;
            if (strip < 8) return null;                    // too narrow to be meaningful
            var still = new bool[Strips];
            var moving = new List<(int index, ulong[] aHashes, ulong[] bHashes)>();
            for (int s = 0; s < Strips; s++)
            {
                // The last strip takes the remainder of the usable width, so none of the usable
                // columns are left out.
                int x0 = s * strip, x1 = s == Strips - 1 ? width : x0 + strip;
                var ha = new ulong[band]; var hb = new ulong[band];
                bool uniform = true;
                for (int dy = 0; dy < band; dy++)
                {
                    ha[dy] = SpanHash(_prev, top + dy, x0, x1);
                    hb[dy] = SpanHash(cur, top + dy, x0, x1);
                    if (ha[dy] != ha[0]) uniform = false;
                }
                // A strip that is one colour from top to bottom could match any shift, so it is
                // left out of the vote.
                if (uniform) { still[s] = true; continue; }   // nothing here to move
                int eq = 0;
                for (int dy = 0; dy < band; dy++) if (ha[dy] == hb[dy]) eq++;
                // A strip whose rows stay 98% unchanged is treated as pinned, for example a
                // sidebar.
                if (eq >= band * 0.98) { still[s] = true; continue; } // ~frozen
                moving.Add((s, ha, hb));
            }
            if (moving.Count < 2) return null;

            var votes = new Dictionary<int, (int n, double score)>();
            foreach (var (s, ha, hb) in moving)
            {
                int best = 0; double bestScore = 0;
                for (int candidate = 1; candidate < band - 4; candidate++)
                {
                    int match = band - candidate; int eq = 0;
                    int o = Skip(match);
                    for (int y = o; y < match; y++) if (hb[y] == ha[candidate + y]) eq++;
                    double q = (double)eq / (match - o);
                    if (q > bestScore + 1e-9) { bestScore = q; best = candidate; }
                    if (q == 1) break;
                }
                if (bestScore < 0.85) continue;
                votes[best] = votes.TryGetValue(best, out var v) ? (v.n + 1, v.score + bestScore) : (1, bestScore);
            }
            if (votes.Count == 0) return null;
            // The shift with the most strips wins; on a tie the smaller shift wins.
            var (shift, (votesN, scoreSum)) = votes.OrderByDescending(v => v.Value.n).ThenBy(v => v.Key).First();
            // Example: with _w = 1224 the usable width is 1200 and a strip is 100 px, so at least
            // 4 strips (400 ≥ 306) must agree.
            if (votesN < 2 || votesN * strip < _w * 0.25) return null; // no usable consensus

            // The strips that follow the winning shift; the rest are masked.
            var voted = new bool[Strips];
            foreach (var (s, ha, hb) in moving)
            {
                // Voting is recomputed for the winning shift only, so strips that voted for
                // another shift end up masked.
                int o = Skip(band - shift);           // same band as the voting loop, same answer
                int eq = 0;
                for (int y = o; y < band - shift; y++) if (hb[y] == ha[shift + y]) eq++;
                voted[s] = (double)eq / (band - shift - o) >= 0.85;
            }
            for (int s = 0; s < Strips; s++) still[s] = !voted[s];
            {
                double sumI = 0; int n = 0;
                for (int s = 0; s < Strips; s++) if (voted[s]) { sumI += (s + 0.5) / Strips; n++; }
                // The average is over strip centres within the usable width, scaled to a fraction
                // of the full frame width, the unit AimAt expects.
                MovingCentre = n > 0 ? sumI / n * width / _w : null;
            }
            return (shift, scoreSum / votesN, still, Background(cur, top, band, voted, strip, width));
        }

        private static ulong SpanHash(Frame f, int y, int x0, int x1)
        {
            ulong h = 1469598103934665603;
            int o = y * f.Width * 4;
            for (int x = x0; x < x1; x++)
            {
                int i = o + x * 4;
                h ^= (uint)(f.Px[i] | f.Px[i + 1] << 8 | f.Px[i + 2] << 16);
                h *= 1099511628211;
            }
            return h;
        }

        /// <summary>The page's background: the colour that fills the most sampled pixels of
        /// the given strips; white when none were sampled.</summary>
        private static uint Background(Frame f, int top, int band, bool[] page, int strip, int usable)
        {
            var counts = new Dictionary<uint, int>();
            for (int dy = 0; dy < band; dy += 4)
                for (int s = 0; s < Strips; s++)
                    if (page[s])
                        for (int x = s * strip; x < Math.Min(usable, (s + 1) * strip); x += 6)
                        {
                            int i = ((top + dy) * f.Width + x) * 4;
                            uint c = BitConverter.ToUInt32(f.Px, i);
                            counts[c] = counts.TryGetValue(c, out int v) ? v + 1 : 1;
                        }
            // 0xFFFFFFFF is opaque white in BGRA.
            return counts.Count == 0 ? 0xFFFFFFFFu : counts.MaxBy(c => c.Value).Key;
        }

        private byte[] Masked(Frame prev, Frame f, int y, bool[]? mask, uint fill)
        {
            var b = Row(f, y);
            int sw = Math.Max(12, _w - 24) / Strips;
            var fillBytes = BitConverter.GetBytes(fill);
            for (int s = 0; s < Strips && mask != null; s++)
                // A masked strip is filled with the background where the row is the same in
                // both frames; the last strip (up to the right edge) is always filled.
                if (mask[s])
                {
                    int x0 = s * sw, x1 = s == Strips - 1 ? _w : (s + 1) * sw;
                    // Masked strips keep their pixels where the row changed between frames. Only
                    // rows that stayed the same, likely pinned content, are painted over.
                    if (s < Strips - 1 && SpanHash(prev, y, x0, x1) != SpanHash(f, y, x0, x1)) continue;
                    for (int x = x0; x < x1; x++)
                        Buffer.BlockCopy(fillBytes, 0, b, x * 4, 4);
                }

            return b;
        }

        /// <summary>
        /// Count the right-hand columns that do not follow the page's shift (a drawn
        /// scrollbar), so they can be trimmed from the output.
        /// </summary>
        private void DetectScrollbar(Frame prev, Frame cur, int top, int band, int d)
        {
            // At most 40 columns or a sixth of the width are examined, starting from the right
            // edge.
            int max = Math.Min(40, _w / 6), run = 0;
            for (int x = _w - 1; x >= _w - max; x--)
            {
                int diff = 0, t = 0;
                for (int y = 0; y < band - d; y += 3)
                {
                    t++;
                    // The previous frame's row y + d is compared with the current frame's row y,
                    // the positions that should match if the column scrolled with the page.
                    int a = ((top + d + y) * _w + x) * 4, b = ((top + y) * _w + x) * 4;
                    if (Math.Abs(prev.Px[a] - cur.Px[b]) + Math.Abs(prev.Px[a + 1] - cur.Px[b + 1]) +
                        Math.Abs(prev.Px[a + 2] - cur.Px[b + 2]) > 24) diff++;
                }
                // A column counts as scrollbar when more than 5% of the sampled rows differ. The
                // run ends at the first column that follows the page.
                if (t > 0 && diff > t / 20) run = _w - x;
                else if (run > 0) break;
            }
            // Two extra columns trim the scrollbar's border, and the widest run seen across steps
            // is kept.
            if (run > 0) _scrollbar = Math.Max(_scrollbar, Math.Min(max, run + 2));
        }

        private byte[] Row(Frame f, int y)
        {
            var b = new byte[_w * 4];
            Buffer.BlockCopy(f.Px, y * _w * 4, b, 0, b.Length);
            return b;
        }

        public BitmapSource Result()
        {
            if (_rows.Count == 0)
            {
                var solo = BitmapSource.Create(_w, _first.Height, 96, 96, PixelFormats.Bgra32, null, _first.Px, _w * 4);
                solo.Freeze();
                return solo;
            }

            int total = _header + _rows.Count + _footer;
            var px = new byte[_w * total * 4];
            Buffer.BlockCopy(_first.Px, 0, px, 0, _header * _w * 4);
            for (int i = 0; i < _rows.Count; i++)
                Buffer.BlockCopy(_rows[i], 0, px, (_header + i) * _w * 4, _w * 4);
            var last = _footerFrame ?? _first;
            // The footer comes from the most recent frame, so it shows the page's real end and not
            // the footer drawn at the start.
            Buffer.BlockCopy(last.Px, (last.Height - _footer) * _w * 4, px, (_header + _rows.Count) * _w * 4, _footer * _w * 4);

            var all = BitmapSource.Create(_w, total, 96, 96, PixelFormats.Bgra32, null, px, _w * 4);
            all.Freeze();
            // A run that reaches a quarter of the width is not trimmed, since it is unlikely to be
            // a scrollbar.
            if (_scrollbar <= 0 || _scrollbar >= _w / 4) return all;
            var trimmed = new System.Windows.Media.Imaging.CroppedBitmap(all, new Int32Rect(0, 0, _w - _scrollbar, total));
            trimmed.Freeze();
            return trimmed;
        }
    }
}
