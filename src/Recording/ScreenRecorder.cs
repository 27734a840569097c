using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Clip.Capture;

namespace Clip.Recording;

/// <summary>Records a rectangle of the screen (physical pixels) to MP4 with mixed sound, or to a
/// silent GIF. The region's whole monitor is captured, so the camera bubble, the drawings and the
/// pointer effects are in the video while windows that exclude themselves from capture are not. A
/// frame clock writes the newest frame, cropped to the region, at options.Fps; paused time never
/// reaches the file.</summary>
public sealed class ScreenRecorder : IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint flags);

    private readonly Int32Rect _region;
    private readonly string _path;
    private readonly RecordOptions _options;
    private readonly int _w, _h;
    private readonly byte[] _frame;
    private readonly object _write = new();
    private readonly Stopwatch _clock = new();
    private TimeSpan _pausedTotal, _pausedAt;
    private WgcSession? _capture;
    private AudioMixer? _mixer;
    private Mp4Writer? _mp4;
    private GifWriter? _gif;
    private Thread? _pacer;
    private volatile bool _running;
    private int _ox, _oy;

    public ScreenRecorder(Int32Rect region, string outputPath, RecordOptions options)
    {
        _region = region;
        _path = outputPath;
        _options = options;
        // Encoders want even sizes: 1281×721 records as 1280×720.
        _w = region.Width - region.Width % 2;
        _h = region.Height - region.Height % 2;
        _frame = new byte[_w * _h * 4];
    }

    public bool Paused { get; private set; }
    public int FramesWritten { get; private set; }
    public float MicLevel => _mixer?.MicLevel ?? 0;
    /// <summary>Why the file couldn't be finished (the encoder failed); null when it is complete.</summary>
    public string? Error { get; private set; }

    /// <summary>Recorded time without pauses: the position on the file's timeline.</summary>
    public TimeSpan Elapsed
    {
        get { lock (_clock) return (Paused ? _pausedAt : _clock.Elapsed) - _pausedTotal; }
    }

    public void Start()
    {
        var centre = new POINT { X = _region.X + _region.Width / 2, Y = _region.Y + _region.Height / 2 };
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(centre.X, centre.Y)).Bounds;
        _ox = _region.X - screen.X;
        _oy = _region.Y - screen.Y;
        try
        {
            if (_options.Format == RecordFormat.Gif) _gif = new GifWriter(_path, _w, _h);
            else
            {
                _mixer = _options.MixerFactory?.Invoke()
                    ?? new AudioMixer(_options.SystemAudio, _options.Microphone, _options.Denoise, _options.MicDevice);
                _mp4 = new Mp4Writer(_path, _w, _h, _options.Fps, _mixer.HasInputs, AudioMixer.Rate, AudioMixer.Channels, _options.Bitrate);
                // The mixer's buffer is shared between chunks: WriteAudio copies it before returning.
                _mixer.Data += (pcm, n, at) => { lock (_write) _mp4?.WriteAudio(pcm, n, at); };
            }
            _capture = WgcSession.ForMonitor(MonitorFromPoint(centre, 2 /*MONITOR_DEFAULTTONEAREST*/));
            _capture.KeepLatest = true;
            _capture.Start(_options.Cursor);
        }
        catch
        {
            Close();
            throw;
        }
        _running = true;
        _clock.Start();
        if (_mixer?.HasInputs == true) _mixer.Start();
        _pacer = new Thread(Pace) { IsBackground = true, Name = "Solvivan frame clock", Priority = ThreadPriority.AboveNormal };
        _pacer.Start();
    }

    public void TogglePause()
    {
        lock (_clock)
        {
            Paused = !Paused;
            if (Paused) _pausedAt = _clock.Elapsed;
            else _pausedTotal += _clock.Elapsed - _pausedAt;
        }
        _mixer?.Pause(Paused);
    }

    // Fills every frame slot up to the recorded time with the newest picture (the last one again
    // when none came); slots missed while the writer was busy are covered by a longer frame. Nothing
    // is written before the first picture, which then covers the slots from 0.
    private void Pace()
    {
        var step = TimeSpan.FromSeconds(1.0 / _options.Fps);
        while (_running)
        {
            var due = (int)(Elapsed.TotalSeconds * _options.Fps);
            if (Paused || FramesWritten > due) { Thread.Sleep(2); continue; }
            if (!_capture!.TakeLatest(Crop) && FramesWritten == 0) { Thread.Sleep(2); continue; }
            int slots = due + 1 - FramesWritten;
            lock (_write)
            {
                if (_gif is not null) _gif.AddFrame(_frame, _w * 4, 0, 0, (int)(step.TotalMilliseconds * slots));
                else _mp4!.WriteVideo(_frame, _w * 4, 0, 0, step * FramesWritten, step * slots);
            }
            FramesWritten += slots;
        }
    }

    // Copies the region out of the monitor frame; parts of it off the monitor stay black.
    private void Crop(nint pixels, int pitch, int w, int h)
    {
        int x0 = Math.Max(0, _ox), x1 = Math.Min(w, _ox + _w);
        if (x1 <= x0) return;
        for (int row = 0; row < _h; row++)
        {
            int sy = _oy + row;
            if (sy < 0 || sy >= h) continue;
            Marshal.Copy(pixels + sy * pitch + x0 * 4, _frame, (row * _w + x0 - _ox) * 4, (x1 - x0) * 4);
        }
    }

    /// <summary>Stops capture and sound and finishes the file before returning.</summary>
    public void Stop()
    {
        _running = false;
        _pacer?.Join();
        Close();
    }

    private void Close()
    {
        _capture?.Dispose(); _capture = null;
        _mixer?.Dispose(); _mixer = null;
        lock (_write)
        {
            // A failed encoder is told by Error; the recorder closes all the same.
            try { _mp4?.Dispose(); _gif?.Dispose(); }
            catch (Exception ex) { Error = ex.Message; }
            finally { _mp4 = null; _gif = null; }
        }
    }

    public void Dispose() => Stop();
}
