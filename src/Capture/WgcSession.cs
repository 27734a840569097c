using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WgcPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Clip.Capture;

/// <summary>
/// Windows.Graphics.Capture / Direct3D11 capture of one window or monitor.
/// One long-lived session fires FrameArrived per presented frame, so a caller that keeps
/// the latest frame gets pushed frames rather than polling.
///
/// The session asks for no capture border and carries the frame's SystemRelativeTime,
/// so motion can be timed from frames.
/// </summary>
public sealed partial class WgcSession : IDisposable
{
    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    public int Width => _size.Width;
    public int Height => _size.Height;

    /// <summary>Raised with a CPU copy of each frame while KeepLatest is false.</summary>
    public event Action<FrameData>? FrameArrived;

    /// <summary>When true the newest frame is held for the synchronous
    /// readers (TakeLatest, TakeLatestFrame) and FrameArrived is not raised per frame.</summary>
    public bool KeepLatest { get; set; }

    readonly object _gate = new();
    readonly ID3D11Device _device;
    readonly ID3D11DeviceContext _context;
    readonly IDirect3DDevice _winrtDevice;
    readonly GraphicsCaptureItem _item;
    Direct3D11CaptureFramePool? _pool;
    GraphicsCaptureSession? _session;
    ID3D11Texture2D? _staging;
    SizeInt32 _size;
    TimeSpan? _firstTime;
    float _hdrWhite;          // reference white for tone-mapping an HDR (scRGB) session; 0 = SDR/BGRA8
    readonly bool _ownsDevice = true;   // false when the device is a shared one we must not dispose
    Direct3D11CaptureFrame? _latest;

    /// <summary>Capture FP16 scRGB pixels when HDR is on, BGRA8 otherwise.</summary>
    WgcPixelFormat Format => _hdrWhite > 0 ? WgcPixelFormat.R16G16B16A16Float : WgcPixelFormat.B8G8R8A8UIntNormalized;

    WgcSession(GraphicsCaptureItem item, ID3D11Device? shared = null)
    {
        _item = item;
        _ownsDevice = shared == null;   // share the app's D3D11 device when handed one (see ForMonitor)
        _device = shared ?? D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 });
        _context = _device.ImmediateContext;

        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        var hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var graphicsDevice);
        Marshal.ThrowExceptionForHR(hr);
        _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice);
        // FromAbi holds its own reference to the device, so the one handed back through the out
        // pointer is released here to keep the count balanced.
        Marshal.Release(graphicsDevice);

        _size = item.Size;

    }

    public static WgcSession ForWindow(nint hwnd) => new(CreateItem(hwnd, forWindow: true));

    /// <summary>Capture the whole monitor the given window sits on.</summary>
    public static WgcSession ForMonitorOf(nint hwnd)
        => new(CreateItem(MonitorFromWindow(hwnd, 2 /*MONITOR_DEFAULTTONEAREST*/), forWindow: false));

    public static WgcSession ForMonitor(nint hmonitor) => new(CreateItem(hmonitor, forWindow: false));

    /// <summary>Capture on the app's own D3D11 device, so CopyFrameTo can copy into that
    /// device's textures. The shared device is not disposed with the session.</summary>
    public static WgcSession ForMonitor(nint hmonitor, ID3D11Device shared)
        => new(CreateItem(hmonitor, forWindow: false), shared);

    /// <param name="hdrWhite">Reference white for an HDR display: pass > 0 to capture FP16
    /// scRGB and tone-map it to 8-bit.</param>
    public void Start(bool cursor = false, float hdrWhite = 0)
    {
        // This must be set before the pool is created, because Format reads _hdrWhite to choose
        // between FP16 and BGRA8.
        _hdrWhite = hdrWhite;
        // FreeThreaded: FrameArrived fires off our thread; we never block it for long.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice, Format, 2, _size);
        _pool.FrameArrived += OnFrame;
        _session = _pool.CreateCaptureSession(_item);
        // If a setter is not available, the system default is kept rather than failing Start.
        try { _session.IsCursorCaptureEnabled = cursor; } catch { /* not supported on every build */ }
        try { _session.IsBorderRequired = false; } catch { /* not supported on every build */ }
        _session.StartCapture();
    }

    void OnFrame(Direct3D11CaptureFramePool pool, object? _)
    {
        var frame = pool.TryGetNextFrame();
        if (frame == null) { return; }
        var framekept = false;
        // The inner handler sets framekept only when it stores the frame in _latest; in every
        // other case, including a throw, the frame is disposed here.
        try { OnFrame(frame, ref framekept); }
        finally { if (!framekept) { frame.Dispose(); } }
    }

    void OnFrame(Direct3D11CaptureFrame frame, ref bool frameKept)
    {
        FrameData? copied = null;
        lock (_gate)
        {
            // When the content size changes, the pool is rebuilt and this frame is dropped. The
            // caller disposes it because frameKept stays false.
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                _size = frame.ContentSize;
                // The same format and buffer count as Start are used, so an HDR session stays FP16
                // after a resize.
                _pool!.Recreate(_winrtDevice, Format, 2, _size);
                _staging?.Dispose();
                _staging = null; // re-made at the new size, on a later frame
                return;          // a resize tears state down; the next frame lands at the new size
            }
            if (KeepLatest)
            {
                // Only the newest frame is held; the older one is disposed so that at most one
                // pool buffer stays out of the pool.
                _latest?.Dispose();
                _latest = frame;  // a reader takes it; Dispose frees any left over
                // This tells the caller not to dispose the frame, because _latest now owns it.
                frameKept = true;
            }
            else
            {
                copied = Copy(frame);
            }
        }
        // Listeners run after _gate is released, so other threads calling TakeLatest or Dispose
        // are not blocked while a handler runs.
        if (copied != null) { FrameArrived?.Invoke(copied); }
    }

    unsafe FrameData Copy(Direct3D11CaptureFrame frame)
    {
        // The staging texture is shared with Raw. Both run under _gate, so it is never mapped
        // twice at once.
        using var tex = TextureOf(frame.Surface);
        var d = tex.Description;
        if (_staging == null || _staging.Description.Width != d.Width || _staging.Description.Height != d.Height)
        {
            _staging?.Dispose();
            _staging = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = d.Width, Height = d.Height,
                MipLevels = 1, ArraySize = 1, Format = d.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
            });
        }
        _context.CopyResource(_staging, tex);
        var map = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            // The staging texture is sized to the source, which can outgrow the
            // reported content size for a frame between a resize and its
            // renegotiation — bound every copy by the content size.
            var w = Math.Min((int)d.Width, _size.Width);
            var h = Math.Min((int)d.Height, _size.Height);
            // The output is tightly packed BGRA with no row padding. For example, 1920x1080 gives
            // 1920*1080*4 = 8,294,400 bytes.
            var pixels = new byte[w * h * 4];
            if (_hdrWhite > 0f)
            {
                // FP16 scRGB: tone-map each row into BGRA8.
                for (var row = 0; row < h; row++)
                {
                    // Rows are addressed by RowPitch, which can be larger than w*4 bytes. For
                    // example, a 1000-pixel row is 4000 bytes, but its pitch may be 4096.
                    var src = new ReadOnlySpan<Half>((void*)(map.DataPointer + row * (nint)map.RowPitch), w * 4);
                    // Each pixel is four Half values in, and four bytes out.
                    Hdr.ToneMapRow(src, pixels.AsSpan(row * w * 4, w * 4), _hdrWhite);
                }
            }
            else
            {
                fixed (byte* dst = pixels)
                    for (var row = 0; row < h; row++)
                    {
                        // Only w*4 bytes per row are copied, so any pitch padding is dropped.
                        System.Buffer.MemoryCopy((void*)(map.DataPointer + row * (nint)map.RowPitch), dst + row * w * 4, w * 4, w * 4);
                    }
            }
            // Force every pixel opaque.
            for (var i = 3; i < pixels.Length; i += 4) { pixels[i] = 255; }
            // The first copied frame sets the time origin, so FrameData.Time starts at zero for
            // that frame.
            _firstTime ??= frame.SystemRelativeTime;
            return new FrameData { Width = w, Height = h, Pixels = pixels,
                Time = frame.SystemRelativeTime - _firstTime.Value };
        }
        finally { _context.Unmap(_staging, 0); }
    }

    public Direct3D11CaptureFrame? TakeLatestFrame()
    {
        lock (_gate)
        {
            // Ownership of the frame passes to the caller, who must dispose it. It is no longer
            // freed by the session's Dispose.
            var f = _latest;
            _latest = null;
            return f;
        }
    }

    /// <summary>GPU path: copy `frame` into the caller's device texture without staging back to the CPU.
    /// It copies only overlapping source pixels, leaving any margin as the caller pre-filled it.</summary>
    public void CopyFrameTo(Direct3D11CaptureFrame frame, ID3D11Texture2D dst, int x, int y, int dstW, int dstH)
    {
        using var tex = TextureOf(frame.Surface);
        var dd = tex.Description;
        // A negative x or y means the destination starts left of or above the texture, so the
        // source is skipped by that much. For example, x = -10 gives sx = 10.
        var sx = Math.Max(0, -x);
        var sy = Math.Max(0, -y);
        // The width is the smaller of what remains in the source and what fits in the destination.
        // For example, with a 50-wide source, x = -10 and dstW = 100, copyW = min(40, 100) = 40.
        var copyW = Math.Min((int)dd.Width - sx, dstW - Math.Max(0, x));
        var copyH = Math.Min((int)dd.Height - sy, dstH - Math.Max(0, y));
        // There is no overlap, so nothing is copied and the destination is left as it was.
        if (copyW <= 0 || copyH <= 0) { return; }
        // dst must belong to the same device as this session, which holds only for the ForMonitor
        // overload that is given a shared device.
        _context.CopySubresourceRegion(dst, 0, (uint)Math.Max(0, x), (uint)Math.Max(0, y), 0,
            tex, 0, new Box(sx, sy, 0, sx + copyW, sy + copyH, 1));
    }

    /// <summary>Pass a locked view of the latest frame to `use` — a synchronous
    /// read on the calling thread. The view is only valid inside the call.
    /// False when no frame is ready.</summary>
    public bool TakeLatest(Action<nint, int /*rowPitch*/, int /*w*/, int /*h*/> use)
    {
        lock (_gate)
        {
            if (_latest == null) { return false; }
            // The frame is disposed and cleared even if `use` throws, so a failed read doesn't pin
            // a pool buffer.
            try { Raw(_latest, use); }
            finally { _latest.Dispose(); _latest = null; }
            return true;
        }
    }

    void Raw(Direct3D11CaptureFrame frame, Action<nint, int, int, int> use)
    {
        using var tex = TextureOf(frame.Surface);
        var d = tex.Description;
        if (_staging == null || _staging.Description.Width != d.Width || _staging.Description.Height != d.Height)
        {
            _staging?.Dispose();
            _staging = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = d.Width, Height = d.Height,
                MipLevels = 1, ArraySize = 1, Format = d.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
            });
        }
        _context.CopyResource(_staging, tex);
        var map = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
        // The pointer is valid only until Unmap in the finally block. The width and height are
        // capped by the content size, as in Copy.
        try { use(map.DataPointer, (int)map.RowPitch,
            Math.Min((int)d.Width, _size.Width), Math.Min((int)d.Height, _size.Height)); }
        finally { _context.Unmap(_staging, 0); }
    }

    /// <summary>One frame from a fresh session, torn down before returning.
    /// Null when WGC is unsupported or no frame arrives within the timeout.</summary>
    public static async Task<FrameData?> GrabFrameAsync(Func<WgcSession> create, int timeoutMs = 1500, float hdrWhite = 0)
    {
        if (!IsSupported) { return null; }
        using var s = create();
        // Continuations run asynchronously, so the awaiting code doesn't run on the capture thread
        // inside TrySetResult while it holds up frame delivery.
        var tcs = new TaskCompletionSource<FrameData?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first frame counts; later frames make TrySetResult return false.
        s.FrameArrived += f => tcs.TrySetResult(f);
        s.Start(false, hdrWhite);
        // On timeout the result is null. Leaving the method disposes the session, which stops the
        // capture.
        return (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs))) == tcs.Task ? tcs.Task.Result : null;
    }

    public static async Task<System.Windows.Media.Imaging.BitmapSource?> GrabAsync(Func<WgcSession> create, int timeoutMs = 1500)
    {
        if (!IsSupported) { return null; }
        using var s = create();
        var tcs = new TaskCompletionSource<FrameData?>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.FrameArrived += f => tcs.TrySetResult(f);
        s.Start(false, 0f);
        // A completed task here always carries a copied frame, because FrameArrived never passes
        // null.
        return (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs))) == tcs.Task
            ? tcs.Task.Result!.ToBitmap() : null;
    }


    public void Dispose()
    {
        // The session is disposed first so capture stops before the pool and its handler are
        // removed.
        _session?.Dispose();
        // The handler is detached before the pool is disposed, so no callback reaches a
        // half-torn-down session.
        if (_pool != null) { _pool.FrameArrived -= OnFrame; _pool.Dispose(); }
        // The staging texture and held frame are freed under _gate, so a frame handler still
        // running cannot use them at the same time.
        lock (_gate)
        {
            _staging?.Dispose(); _staging = null;
            _latest?.Dispose(); _latest = null;
        }
        // A shared device belongs to the app; only our own device is disposed here.
        if (_ownsDevice) { _context.Dispose(); _device.Dispose(); }
    }

    // ──────────────────────────── interop ────────────────────────────

    static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    static readonly Guid IID_IDirect3DDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint flags);
}
