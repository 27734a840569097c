using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Recording;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Clip.Capture;

/// <summary>
/// Grabs the whole desktop for <see cref="ScreenMemory"/> at a steady <see cref="Fps"/>: one capture
/// session per monitor on a shared D3D11 device, the newest frame of each copied on the GPU into one
/// desktop picture, read back only when a monitor showed something new. Turns the seconds kept into
/// an MP4: each picture of the area is shown from its time until the next one, at <see cref="Fps"/>.
/// </summary>
public static class ScreenTape
{
    /// <summary>Frames a second it grabs and writes.</summary>
    public static double Fps { get; private set; } = 15;

    /// <summary>What the grabbing or the last write did, or why it failed.</summary>
    public static string Status { get; private set; } = "nothing written yet";

    private static readonly object Gate = new();
    private static readonly List<(WgcSession Session, int X, int Y)> Sessions = new();
    private static ID3D11Device? _device;
    private static ID3D11DeviceContext? _context;
    private static ID3D11Texture2D? _desktop, _staging;
    private static (int X, int Y, int Width, int Height) _area; // the desktop, as ints: no WPF type is loaded with the class

    /// <summary>Starts grabbing every monitor. False (and why in <see cref="Status"/>) when it can't.</summary>
    internal static bool Open()
    {
        lock (Gate)
        {
            if (!WgcSession.IsSupported)
            {
                Status = "no graphics capture on this Windows: 2.5 pictures a second instead";
                return false;
            }
            try
            {
                var vs = ScreenCapture.VirtualScreen;
                _area = (vs.X, vs.Y, vs.Width, vs.Height);
                _device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 });
                using (var mt = _device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
                _context = _device.ImmediateContext;
                var desc = new Texture2DDescription
                {
                    Width = (uint)_area.Width, Height = (uint)_area.Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                };
                _desktop = _device.CreateTexture2D(desc);
                _staging = _device.CreateTexture2D(desc with { Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read });
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    var b = screen.Bounds;
                    var session = WgcSession.ForMonitor(MonitorFromPoint(new Native.POINT { X = b.X + b.Width / 2, Y = b.Y + b.Height / 2 }, 2 /*MONITOR_DEFAULTTONEAREST*/), _device);
                    Sessions.Add((session, b.X - _area.X, b.Y - _area.Y));
                    session.KeepLatest = true;
                    session.Start();
                }
                Status = $"grabbing {Sessions.Count} screen(s), {_area.Width}x{_area.Height}, at {Fps} fps";
                return true;
            }
            catch (Exception ex)
            {
                Close();
                Status = $"could not grab the screens ({ex.Message}): 2.5 pictures a second instead";
                return false;
            }
        }
    }

    /// <summary>One tick: the newest frame of each monitor that changed goes into the desktop picture,
    /// which the memory keeps (the last picture again when nothing changed).</summary>
    internal static void Grab()
    {
        if (!Monitor.TryEnter(Gate)) return; // the last tick is still at work
        try
        {
            if (_device == null || ScreenMemory.Paused) return;
            var area = ScreenCapture.VirtualScreen;
            if ((area.X, area.Y, area.Width, area.Height) != _area) { Close(); if (!Open()) return; } // screens were added, moved or resized
            var fresh = false;
            foreach (var (session, x, y) in Sessions)
                using (var frame = session.TakeLatestFrame())
                    if (frame != null) { session.CopyFrameTo(frame, _desktop!, x, y, _area.Width, _area.Height); fresh = true; }
            if (!fresh) { ScreenMemory.Keep(null, area); return; }
            _context!.CopyResource(_staging!, _desktop!);
            var map = _context.Map(_staging!, 0, MapMode.Read, MapFlags.None);
            BitmapSource shot;
            try { shot = BitmapSource.Create(_area.Width, _area.Height, 96, 96, PixelFormats.Bgr32, null, map.DataPointer, (int)map.RowPitch * _area.Height, (int)map.RowPitch); }
            finally { _context.Unmap(_staging!, 0); }
            ScreenMemory.Keep(shot, area);
        }
        catch (Exception ex) { Status = "grabbing failed: " + ex.Message; }
        finally { Monitor.Exit(Gate); }
    }

    /// <summary>Ends the grabbing and frees the device.</summary>
    internal static void Close()
    {
        lock (Gate)
        {
            foreach (var (session, _, _) in Sessions) session.Dispose();
            Sessions.Clear();
            _staging?.Dispose();
            _desktop?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
            (_staging, _desktop, _context, _device) = (null, null, null, null);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Native.POINT pt, uint flags);

    /// <summary>Frame numbers of a tape: for each frame (1 / fps apart, from the first picture up to
    /// <paramref name="end"/>), the index of the picture shown then.</summary>
    internal static List<int> Timeline(IReadOnlyList<DateTime> at, DateTime end, double fps)
    {
        var shown = new List<int>();
        if (at.Count == 0) return shown;
        var count = Math.Max(1, (int)Math.Round((end - at[0]).TotalSeconds * fps));
        var picture = 0;
        for (var i = 0; i < count; i++)
        {
            var t = at[0] + TimeSpan.FromSeconds(i / fps);
            while (picture + 1 < at.Count && at[picture + 1] <= t) picture++;
            shown.Add(picture);
        }
        return shown;
    }

    /// <summary>Writes the pictures' part under <paramref name="area"/> (screen pixels) to an MP4,
    /// the last one lasting until <paramref name="end"/>. False when there is nothing to write.</summary>
    public static async Task<bool> WriteAsync(List<(DateTime At, BitmapSource Img, Int32Rect Screen)> frames,
        Int32Rect area, DateTime end, string path)
    {
        // H.264 wants even sides.
        int w = area.Width & ~1, h = area.Height & ~1;
        if (frames.Count == 0 || w < 2 || h < 2)
        {
            Status = "nothing kept of that area";
            return false;
        }
        var fps = Fps;
        var shown = Timeline(frames.Select(f => f.At).ToList(), end, fps);
        // The pixels of each different picture, cut once (most pictures repeat an unchanged screen).
        var cuts = new Dictionary<BitmapSource, byte[]>(ReferenceEqualityComparer.Instance);
        foreach (var (_, img, screen) in frames)
        {
            if (cuts.ContainsKey(img)) continue;
            var px = new byte[w * h * 4];
            var from = new Int32Rect(area.X - screen.X, area.Y - screen.Y, w, h);
            img.CopyPixels(from, px, w * 4, 0);
            cuts[img] = px;
        }
        try
        {
            await Task.Run(() =>
            {
                using var mp4 = new Mp4Writer(path, w, h, (int)fps, false, AudioMixer.Rate, AudioMixer.Channels);
                var step = TimeSpan.FromSeconds(1 / fps);
                for (var i = 0; i < shown.Count; i++)
                    mp4.WriteVideo(cuts[frames[shown[i]].Img], w * 4, 0, 0, step * i, step);
            });
        }
        catch (Exception ex)
        {
            Status = "could not write the video: " + ex.Message;
            return false;
        }
        Status = $"{shown.Count} frames of {cuts.Count} different pictures, {shown.Count / fps:0.0} s at {fps} fps";
        return true;
    }
}
