using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Clip.Ai;

namespace Clip.Recording;

/// <summary>
/// The speaker's face from the camera in a small always-on-top bubble:
/// choosable shape and size, draggable, no frame.
/// </summary>
public sealed partial class CameraBubble : Window
{
    /// <summary>The shapes you can pick between.</summary>
    public static readonly (string Id, string Label)[] Shapes =
    {
        ("circle", "Circle"), ("square", "Square"), ("wide", "Wide"), ("tall", "Tall")
    };

    readonly System.Windows.Controls.Image _image;
    readonly Border _frame;
    readonly Grid _host;
    MediaCapture? _capture;
    MediaFrameReader? _reader;
    WriteableBitmap? _bmp;
    int _pending;
    string _shape;
    BackgroundBlur? _blur;


    /// <summary>Frames this camera has delivered, for the status bar - what "Camera: open" should mean.</summary>
    public int Frames { get; private set; }
    /// <summary>Frames that reached the reader whether or not they carried a picture.</summary>
    public int RawFrames { get; private set; }
    /// <summary>How the camera was opened: exclusive or shared with whoever owns it right now.</summary>
    public string Mode { get; private set; } = "";

    /// <summary>Why there is no picture, when this camera is what that seems to mean - nothing is retried behind it.</summary>
    public string? Error { get; private set; }

    /// <summary>While locked the bubble keeps its place: dragging and the wheel do nothing, so the view you set up stays put.</summary>
    public bool Locked { get; set; }

    /// <summary>Completes once the bubble has fully let go of the camera; the recorder waits on this before re-taking it.</summary>
    public Task Stopped { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The bubbles that are open, so a new recording or the app's exit can close every one
    /// of them and let go of the camera.
    /// </summary>
    static readonly System.Collections.Generic.List<CameraBubble> Open = new();

    /// <summary>Let go of every camera this app has open.</summary>
    public static void ReleaseAll()
    {
        // Copies the list first, because closing a bubble may remove it from Open while the loop
        // is still running.
        foreach (var b in Open.ToList()) b.Close();
        _ = System.Windows.Application.Current.Windows.OfType<CameraBubble>().Select(b => b.Stopped).ToArray();
        var until = DateTime.UtcNow.AddSeconds(3);
        // Pumps the dispatcher at background priority for up to three seconds so the asynchronous
        // stops can finish and the bubbles can leave Open. Past the deadline it returns anyway, so
        // exit is never held up for longer.
        while (DateTime.UtcNow < until && Open.Count > 0)
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Softens the background while showing the face - set before Show; applies live afterwards.</summary>
    public bool BlurBackground { get => _blur != null; set => _blur = value ? _blur ?? new BackgroundBlur() : null; }
    /// <summary>The blur, for the recorder's legend.</summary>
    internal BackgroundBlur? Blur => _blur;
    /// <summary>Opens the full camera view - double-clicking the bubble.</summary>
    public Action? FullSize { get; set; }

    public CameraBubble(double size = 220, bool round = true) : this(size, round ? "circle" : "wide") { }

    /// <summary>The cameras attached to this machine: (device id, name). Empty when there are none.</summary>
    public static async Task<List<(string Id, string Name)>> CamerasAsync()
    {
        try
        {
            var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                Windows.Devices.Enumeration.DeviceClass.VideoCapture);
            // No cameras gives an empty list. Enumeration errors also give an empty list, because
            // the catch returns one.
            return devices.Select(d => (d.Id, d.Name)).ToList();
        }
        catch { return new List<(string, string)>(); }
    }

    /// <summary>The camera Settings → Recording has picked, if any - so the recorder can open exactly the one the user picked instead of whichever Windows lists first.</summary>
    static async Task<string?> ChosenCameraAsync()
    {
        var id = AiSettings.Load().Capture.CameraDevice;
        if (string.IsNullOrEmpty(id)) return null;
        // A stored id is used only while that device is still listed. Otherwise it gives null, and
        // the empty VideoDeviceId then lets the system choose.
        return (await CamerasAsync()).Any(c => c.Id == id) ? id : null;        // a camera that is no longer there falls back to "any"
    }

    /// <summary>Whether any camera is attached at all - used to say so in Settings.</summary>
    public static async Task<bool> AvailableAsync()
    {
        // With a test pattern set, a camera counts as available even when no hardware exists.
        if (FakeCamera != null) return true;
        try { return (await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                          Windows.Devices.Enumeration.DeviceClass.VideoCapture)).Count > 0; }
        catch { return false; }
    }

    /// <summary>Kept for callers that only know round/square: round is a circle, otherwise the shape given.</summary>
    public void SetShape(bool round, double size) => SetShape(round ? "circle" : "wide", size);

    public void SetShape(string shape, double size)
    {
        // An unknown id becomes "circle", so _shape always holds one of the listed ids.
        _shape = Shapes.Any(x => x.Id == shape) ? shape : "circle";
        Size = size;
        // For example, size 220 gives wide = 220x123.75 with radius 16, and tall = 165x220 with
        // radius 18.
        var (w, h, radius) = _shape switch
        {
            "square" => (size, size, 22d),
            "wide"   => (size, size * 9d / 16d, 16d),
            "tall"   => (size * 3d / 4d, size, 18d),
            _        => (size, size, size / 2d),                  // circle
        };
        // 20 is added to each side for the window around the bubble's frame.
        Width = w + 20; Height = h + 20;                          // border is three pixels each side
        _frame.CornerRadius = new CornerRadius(radius);
        // The inner host is 6 smaller than the frame, and its corner radius is 3 less, so the
        // picture sits inside the border.
        var iw = w - 6; var ih = h - 6;
        _host.Width = iw; _host.Height = ih;
        _host.Clip = _shape == "circle"
            ? new EllipseGeometry(new System.Windows.Point(iw / 2, ih / 2), iw / 2, ih / 2)
            : new RectangleGeometry(new Rect(0, 0, iw, ih), radius - 3, radius - 3);
    }

    public double Size { get; private set; }
    /// <summary>Which shape the thumbnail is drawn in.</summary>
    public string Shape => _shape;

    static void Remember(string shape)            // so the next one opens the way this was left
    {
        var a = AiSettings.Load();
        a.RecordCameraShape = shape;
        a.Save();
    }

    // Maximizing the bubble asks for the width and height it will have on the screen it will
    // land on: the window is partly off the desktop while it resizes, and a ratio or a size on
    // its own gets one axis right and the other wrong.
    public void SetRect(double w, double h, double radius = 0)
    {
        Width = w + 20; Height = h + 20;
        _frame.CornerRadius = new CornerRadius(radius);
        var iw = w - 6; var ih = h - 6;
        _host.Width = iw; _host.Height = ih;
        // Clamping at zero keeps a radius under 3 from producing a negative corner radius.
        _host.Clip = new RectangleGeometry(new Rect(0, 0, iw, ih), Math.Max(0, radius - 3), Math.Max(0, radius - 3));
    }

    public bool IsRound => _shape == "circle";

    async Task StartAsync()
    {
        if (FakeCamera != null)                      // a marching test pattern, same 40 ms as the camera
        {
            // 40 ms is 25 frames a second. The timer is stopped when the window closes.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += delegate { var f = FakeCamera(); Show(f.W, f.H, f.Bgra); };
            timer.Start(); Closed += delegate { timer.Stop(); };
            return;
        }
        try
        {
            // The camera Settings picked, if any, instead of whichever the system lists first.
            var chosen = await ChosenCameraAsync();

            // Exclusive access fails while another app holds the camera - fall back to shared, and say so.
            try
            {
                _capture = new MediaCapture();
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Auto,
                    VideoDeviceId = chosen ?? "",
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                });
                Mode = "exclusive";
            }
            catch (Exception e) when (e is not UnauthorizedAccessException)
            {
                // Disposes the half-initialised exclusive capture before opening a shared one on
                // the same device.
                _capture?.Dispose();
                _capture = new MediaCapture();
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Auto,
                    VideoDeviceId = chosen ?? "",
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                });
                Mode = "shared";
            }
            // Prefers a colour source that records or previews, then falls back to any colour
            // source.
            var source = _capture.FrameSources.Values.FirstOrDefault(s =>
                             s.Info.SourceKind == MediaFrameSourceKind.Color &&
                             s.Info.MediaStreamType is MediaStreamType.VideoRecord or MediaStreamType.VideoPreview)
                         ?? _capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source == null) { Error = "No colour camera found."; return; }

            // Some cameras deliver nothing until they are given a format. Only exclusive control may set
            // one: try the commonest subtypes, best first, and take whichever the camera accepts.
            var ranked = Mode == "exclusive"
                ? source.SupportedFormats
                    .Where(f => f.VideoFormat.Width is >= 320 and <= 1280 && f.FrameRate.Denominator > 0 &&
                                (double)f.FrameRate.Numerator / f.FrameRate.Denominator >= 14)
                    .OrderBy(f => f.Subtype.ToUpperInvariant() switch
                    {
                        "NV12" => 0,
                        "YUY2" => 1,
                        "MJPG" => 2,                                       // compressed, and the slowest to decode
                        _ => 3,
                    })
                    .ThenByDescending(f => f.VideoFormat.Width)            // then the widest
                    .ThenBy(f => Math.Abs((double)f.FrameRate.Numerator / f.FrameRate.Denominator - 30))   // then closest to 30 fps
                    .GroupBy(f => f.Subtype.ToUpperInvariant())            // one format per subtype
                    .Select(g => g.First())
                    .Take(3)
                    .ToList()
                : new List<MediaFrameFormat>();
            // Holds the access mode on its own, so each attempt's Mode names just one subtype and
            // size, for example "exclusive NV12 1280x720".
            var access = Mode ?? "";
            var ok = MediaFrameReaderStartStatus.UnknownFailure;
            // Runs at least once, even with no ranked formats (shared mode), so the reader is
            // still tried with the camera's current format.
            for (var attempt = 0; attempt < Math.Max(1, ranked.Count); attempt++)
            {
                if (ranked.Count > 0)
                {
                    var pick = ranked[attempt];
                    try
                    {
                        // A rejected format is skipped silently, and the reader is still tried
                        // with whatever format is then active.
                        await source.SetFormatAsync(pick);
                        Mode = $"{access} {pick.Subtype} {pick.VideoFormat.Width}x{pick.VideoFormat.Height}";
                    }
                    catch { }
                }
                _reader = await _capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
                _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                _reader.FrameArrived += OnFrame;
                ok = await _reader.StartAsync();
                if (ok == MediaFrameReaderStartStatus.Success) break;
                // Unhooks and disposes the failed reader before the next attempt, so no orphan
                // reader keeps firing OnFrame.
                _reader.FrameArrived -= OnFrame;
                _reader.Dispose();
                _reader = null;
            }
            if (ok != MediaFrameReaderStartStatus.Success)
            {
                Error = "Camera unavailable: " + ok;
                return;
            }

            // Confirm frames actually arrive, and retry once if not.
            for (var i = 0; i < 40 && RawFrames == 0 && IsVisible; i++)
                await Task.Delay(100);
            // Waits up to 40 × 100 ms = 4 s for a first raw frame. If the window is still shown
            // and nothing arrived, the reader is restarted once.
            if (RawFrames == 0 && IsVisible && _reader != null)
            {
                await _reader.StopAsync();
                ok = await _reader.StartAsync();   // restart clears a bad camera state
                Mode += " (restarted)";
            }

            // Still nothing after both goes: the window is open but no picture is coming, so say why.
            _ = Task.Delay(9000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                // Only reports this if no paint has happened after 9 s and no earlier error was
                // set. Frames counts painted frames, not raw ones.
                if (Frames == 0 && Error == null && IsVisible)
                    Error = $"The camera gives no picture. Another app may be using it. ({Mode}, {RawFrames} raw frames)";
            }));
        }
        catch (Exception ex)
        {
            Error = ex is UnauthorizedAccessException
                ? "Camera access is off. Turn on Settings → Privacy & security → Camera → Let desktop apps access your camera."
                : "Camera unavailable: " + ex.Message;
        }
    }

    void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Only one frame is in flight at a time. A frame that arrives while the previous one is
        // still being painted is dropped rather than queued, and _pending goes back to 0 on every
        // path out, including the UI-thread paint and the catch.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;   // drop frames while painting
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            RawFrames++;
            var v = frame?.VideoMediaFrame;
            var bmp = v?.SoftwareBitmap;
            if (bmp == null && v?.Direct3DSurface is { } surf)    // some drivers hand frames over as surfaces
                try { bmp = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromSurfaceAsync(surf,
                          Windows.Graphics.Imaging.BitmapAlphaMode.Ignore).AsTask().GetAwaiter().GetResult(); } catch { }
            // Counted as raw but carries no picture. Clearing the flag here lets the next frame
            // through.
            if (bmp == null) { _pending = 0; return; }
            // The frame is always copied or converted, so the buffer filled below outlives the
            // frame that is disposed when this method returns.
            using var b = bmp.BitmapPixelFormat == Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8
                ? Windows.Graphics.Imaging.SoftwareBitmap.Copy(bmp)
                : Windows.Graphics.Imaging.SoftwareBitmap.Convert(bmp,
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
            // Four bytes per BGRA pixel, for example 640x480 gives 1,228,800 bytes.
            var buf = new Windows.Storage.Streams.Buffer((uint)(b.PixelWidth * b.PixelHeight * 4));
            b.CopyToBuffer(buf);
            var px = buf.ToArray();
            var w = b.PixelWidth; var h = b.PixelHeight;
            _blur?.Feed(b);
            // Width, height and pixels are taken as locals before the call, so the UI thread
            // paints this frame's values even after b is disposed.
            Dispatcher.BeginInvoke(() => { Show(w, h, px); _pending = 0; });
        }
        catch { _pending = 0; }
    }

    void Show(int w, int h, byte[] px)
    {
        // Mirror each row, so the speaker sees themselves as in a mirror.
        var words = MemoryMarshal.Cast<byte, uint>(px.AsSpan());
        // For example, with w = 640, row y takes words y*640 through y*640+639. Reversing 32-bit
        // words keeps each pixel's B, G, R and A bytes in order.
        for (var y = 0; y < h; y++) words.Slice(y * w, w).Reverse();   // whole 32-bit pixels, not bytes
        _blur?.Apply(px, w, h);
        // The bitmap is rebuilt only when the frame size changes, for example after a format
        // switch, so normal frames reuse it.
        if (_bmp == null || _bmp.PixelWidth != w || _bmp.PixelHeight != h)
        {
            _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);   // opaque: videos carry 255 alpha
            _image.Source = _bmp;
        }
        // The stride is w*4 because each row is tightly packed at four bytes per pixel.
        _bmp.WritePixels(new Int32Rect(0, 0, w, h), px, w * 4, 0);
        Frames++;
    }

    /// <summary>Replaces the camera for tests: fills the source the next frame is painted from.</summary>
    internal static Func<(int W, int H, byte[] Bgra)>? FakeCamera;

    async Task StopAsync()
    {
        try
        {
            // Unhooks OnFrame before stopping so no late frame is painted into a closing window.
            if (_reader != null) { _reader.FrameArrived -= OnFrame; await _reader.StopAsync(); _reader.Dispose(); }
            _capture?.Dispose();                  // releases the camera for the next recording
        }
        catch { }
        // Cleared even when stopping threw, so a later stop never touches disposed objects.
        _reader = null; _capture = null;
    }
}
