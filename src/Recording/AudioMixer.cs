using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Clip.Recording;

/// <summary>Captures system audio (WASAPI loopback) and optionally the microphone, and mixes them to
/// stereo 48 kHz. A pump thread paces the mix in real time against wall time while unpaused. It
/// raises 16-bit PCM chunks stamped with their position on the audio clock, so paused time is left
/// out of the stream. MicLevel is the peak magnitude [0,1] of the latest microphone frame, for a
/// VU meter.</summary>
public sealed class AudioMixer : IDisposable
{
    public const int Rate = 48000, Channels = 2;

    private readonly List<IWaveIn> _inputs = new();
    private readonly MixingSampleProvider _mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels)) { ReadFully = true };
    private Thread? _pump;
    private volatile bool _running, _paused;
    private long _samplesWritten;
    private readonly bool _denoise;

    /// <summary>Mixed samples, the number of valid samples and the chunk's start on the audio clock.</summary>
    public event Action<short[], int, TimeSpan>? Data;

    /// <summary>Creates a mixer from an arbitrary set of capture inputs, pairing each with whether
    /// it's the microphone, for level metering and denoising.</summary>
    internal AudioMixer(IEnumerable<(IWaveIn input, bool isMic)> inputs, bool denoise = false)
    {
        _denoise = denoise;
        foreach (var (input, isMic) in inputs) Add(input, isMic);
    }

    /// <summary><paramref name="micId"/> picks a specific microphone to record from, the system
    /// default when null or no longer active, matched against the ids from <see cref="Microphones"/>.</summary>
    public AudioMixer(bool system, bool mic, bool denoise = false, string? micId = null)
    {
        _denoise = denoise;
        if (system) Add(new WasapiLoopbackCapture(), false);
        if (mic && HasMicrophone()) Add(MicCapture(micId), true);
    }

    /// <summary>Captures the chosen microphone, or the default capture device when the id is empty
    /// or the device is missing or not active.</summary>
    internal static WasapiCapture MicCapture(string? id)
    {
        if (!string.IsNullOrEmpty(id))
            try
            {
                using var e = new MMDeviceEnumerator();
                var d = e.GetDevice(id);
                if (d.State == DeviceState.Active) return new WasapiCapture(d);
            }
            catch { }
        return new WasapiCapture();
    }

    /// <summary>Active capture endpoints as (id, friendly name) pairs, for the settings picker.</summary>
    public static List<(string Id, string Name)> Microphones()
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            return e.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => (d.ID, d.FriendlyName)).ToList();
        }
        catch { return new(); }
    }

    /// <summary>Whether there is a default communications capture endpoint.</summary>
    public static bool HasMicrophone()
    {
        try
        {
            using var e = new MMDeviceEnumerator();
            return e.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch { return false; }
    }

    /// <summary>Whether the mixer found anything to record. False for a mute-everything combination,
    /// and for a machine with no capture endpoint at all.</summary>
    public bool HasInputs => _inputs.Count > 0;

    void Add(IWaveIn input, bool isMic)
    {
        var buffered = new JitterBuffer(input.WaveFormat, TimeSpan.FromMilliseconds(100));
        input.DataAvailable += (_, e) =>
        {
            // Paused audio is dropped at the source, so nothing captured during a pause is queued
            // to play after resuming.
            if (!_paused) buffered.Add(e.Buffer, e.BytesRecorded);
            // The meter keeps updating while paused, since only buffering is gated.
            if (isMic) MicLevel = Peak(e.Buffer, e.BytesRecorded, input.WaveFormat);
        };
        // The cushion lives in JitterBuffer, which silence-pads on underrun so every read returns
        // the full count and the pump's pacing holds.
        ISampleProvider s = buffered.ToSampleProvider(); // underrun silence instead of WaitForMore, which stalls the pump and skews A/V
        // Every input must match the mixer's stereo 48 kHz float format before AddMixerInput, or
        // the mixer rejects it.
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        else if (s.WaveFormat.Channels > 2) s = new MultiplexingSampleProvider(new[] { s }, Channels);
        if (s.WaveFormat.SampleRate != Rate) s = new WdlResamplingSampleProvider(s, Rate);
        // Denoise runs after resampling, so it always sees 48 kHz stereo.
        if (isMic && _denoise) s = new DenoiseSampleProvider(s);
        _mixer.AddMixerInput(s);
        _inputs.Add(input);
    }

    /// <summary>Peak absolute sample in a captured frame, converted to 0-1 float. Handles 16-bit PCM and 32-bit float.</summary>
    internal static float Peak(byte[] buf, int n, WaveFormat f)
    {
        float peak = 0;
        // 32-bit data is read as float even when not tagged IeeeFloat; 24-bit and 8-bit frames
        // report a level of 0.
        if (f.Encoding == WaveFormatEncoding.IeeeFloat || f.BitsPerSample == 32)
            for (int i = 0; i + 4 <= n; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buf, i)));
        else if (f.BitsPerSample == 16)
            for (int i = 0; i + 2 <= n; i += 2) peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buf, i) / 32768f));
        // Float samples can exceed 1 on loud input, so the meter value is capped.
        return Math.Min(1f, peak);
    }

    public float MicLevel { get; private set; }

    public void Start()
    {
        // Inputs start before the pump, so their buffers begin filling before the first read.
        foreach (var d in _inputs) d.StartRecording();
        _running = true;
        _pump = new Thread(Pump) { IsBackground = true, Name = "Solvivan audio pump", Priority = ThreadPriority.AboveNormal };
        _pump.Start();
    }

    public void Pause(bool paused) => _paused = paused;

    void Pump()
    {
        // The mix clock advances by wall time only while unpaused, so paused time never reaches
        // the stream; each tick reads at most chunkMax frames of what is owed.
        const int chunkMax = 24000;
        var clock = Stopwatch.StartNew();
        var mixWall = TimeSpan.Zero;
        var lastElapsed = clock.Elapsed;
        // sized to a worst-case tick (chunkMax frames × 2 channels) once, not reallocated inside the loop
        var floats = new float[chunkMax * Channels];
        var shorts = new short[chunkMax * Channels];
        while (_running)
        {
            Thread.Sleep(20);
            var elapsed = clock.Elapsed;
            if (!_paused) mixWall += elapsed - lastElapsed;
            lastElapsed = elapsed;
            // Frames owed are recomputed from the running total, so sleep jitter or a capped tick
            // is caught up on later ticks rather than lost.
            var wantedFrames = (long)(mixWall.TotalSeconds * Rate) - _samplesWritten;
            if (wantedFrames <= 0) continue;

            // After a long stall, e.g. 2 s owed (96000 frames), this catches up over four ticks of
            // 24000 frames.
            int chunk = (int)Math.Min(wantedFrames, chunkMax);
            var read = _mixer.Read(floats, 0, chunk * Channels);
            // Clamping first keeps out-of-range float mixes from wrapping when cast to short.
            for (var i = 0; i < read; i++) shorts[i] = (short)(Math.Clamp(floats[i], -1f, 1f) * 32767);
            // The chunk's timestamp is its sample offset on the audio clock, e.g. 96000 frames
            // written gives 2 s, independent of wall time spent paused.
            Data?.Invoke(shorts, read, TimeSpan.FromSeconds((double)_samplesWritten / Rate));
            // Counted in frames, while read counts interleaved samples; with ReadFully set, read
            // is chunk × Channels.
            _samplesWritten += chunk;
        }
    }

    public void Dispose()
    {
        _running = false;
        // The wait is bounded so a stuck pump can't hang shutdown; inputs are stopped afterwards
        // either way.
        _pump?.Join(500);
        foreach (var d in _inputs)
        {
            try { d.StopRecording(); } catch { }
            d.Dispose();
        }
    }
}
