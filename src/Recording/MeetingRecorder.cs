using System.Windows;
using NAudio.Wave;

namespace Clip.Recording;

/// <summary>Records a meeting: the main screen with everything heard to an MP4, and each side on
/// its own to a WAV for the transcript: the microphone is "You", the computer's sound is "Them".</summary>
public sealed class MeetingRecorder : IDisposable
{
    /// <summary>When set, replaces the three real mixers: everything, the microphone only, the
    /// computer's sound only.</summary>
    public static Func<(AudioMixer Mix, AudioMixer You, AudioMixer Them)>? MixersHook;

    private readonly ScreenRecorder _screen;
    private readonly AudioMixer _you, _them;
    private readonly WaveFileWriter _youWav, _themWav;

    /// <summary>The meeting video.</summary>
    public string Path { get; }
    /// <summary>The microphone's side and the other side, beside the video.</summary>
    public string YouPath => System.IO.Path.ChangeExtension(Path, ".you.wav");
    public string ThemPath => System.IO.Path.ChangeExtension(Path, ".them.wav");
    /// <summary>Why the video couldn't be finished; null when it is complete.</summary>
    public string? Error => _screen.Error;

    public MeetingRecorder(string path)
    {
        Path = path;
        var s = Ai.AiSettings.Load();   // the microphone picked in the bar, as the area recorder takes it
        var (mix, you, them) = MixersHook?.Invoke() ?? (
            new AudioMixer(true, true, s.RecordDenoise, s.Capture.MicDevice),
            new AudioMixer(false, true, micId: s.Capture.MicDevice),
            new AudioMixer(true, false));
        _you = you; _them = them;
        var format = new WaveFormat(AudioMixer.Rate, 16, AudioMixer.Channels);
        _youWav = new WaveFileWriter(YouPath, format);
        _themWav = new WaveFileWriter(ThemPath, format);
        Keep(_you, _youWav);
        Keep(_them, _themWav);
        var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        _screen = new ScreenRecorder(new Int32Rect(b.X, b.Y, b.Width, b.Height), path,
            new RecordOptions(RecordFormat.Mp4, true, true, true, 30) { MixerFactory = () => mix });
    }

    private static void Keep(AudioMixer side, WaveFileWriter wav) =>
        side.Data += (pcm, n, _) => { lock (wav) wav.WriteSamples(pcm, 0, n); };

    public void Start()
    {
        _screen.Start();
        _you.Start();
        _them.Start();
    }

    /// <summary>Stops everything; the video and both sides are complete when it returns.</summary>
    public void Stop()
    {
        // The sides stop even when the video fails.
        try { _screen.Stop(); }
        finally
        {
            _you.Dispose();
            _them.Dispose();
            lock (_youWav) _youWav.Dispose();
            lock (_themWav) _themWav.Dispose();
        }
    }

    public void Dispose() => Stop();
}
