using NAudio.Wave;

namespace Clip.Recording;

/// <summary>The microphone's live level for the Mic tile, before anything is recorded.</summary>
public sealed class MicMeter : IDisposable
{
    private IWaveIn? _mic;

    public bool Running => _mic is not null;

    /// <summary>The latest buffer's peak, 0–1.</summary>
    public float Level { get; private set; }

    public void Start(string? deviceId)
    {
        if (_mic is not null) return;
        var mic = AudioMixer.MicCapture(deviceId);
        mic.DataAvailable += (_, e) => Level = AudioMixer.Peak(e.Buffer, e.BytesRecorded, mic.WaveFormat);
        mic.StartRecording();
        _mic = mic;
    }

    public void Stop()
    {
        if (_mic is null) return;
        try { _mic.StopRecording(); } catch { }
        _mic.Dispose();
        _mic = null;
        Level = 0;
    }

    public void Dispose() => Stop();
}
