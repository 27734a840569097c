using System.Media;

namespace Clip.Ui;

/// <summary>Recording cues: always noted in Last, heard only when the Sounds setting is on.</summary>
public static class Sounds
{
    public static string? Last { get; private set; }

    public static void Start() => Play("start");
    public static void Pause() => Play("pause");
    public static void Saved() => Play("saved");

    static void Play(string name)
    {
        Last = name;
        if (!Clip.Ai.AiSettings.Load().Sounds) return;
        try { new SoundPlayer(new MemoryStream(Wave(name))).Play(); } catch { }
    }

    /// <summary>The cue as a 16-bit mono RIFF/WAVE file, made here: a rising pair, one soft tone, or a three-note chime.</summary>
    public static byte[] Wave(string name)
    {
        const int rate = 44100;
        (double Hz, double Seconds)[] notes = name switch
        {
            "start" => new[] { (660.0, 0.09), (880.0, 0.12) },
            "pause" => new[] { (520.0, 0.14) },
            _ => new[] { (784.0, 0.12), (988.0, 0.12), (1319.0, 0.30) },
        };
        var samples = new List<short>();
        foreach (var (hz, seconds) in notes)
        {
            int n = (int)(rate * seconds);
            for (int i = 0; i < n; i++)
            {
                // A quick attack and an exponential tail keep the tone from clicking.
                double env = Math.Min(1, i / (rate * 0.005)) * Math.Exp(-4.0 * i / n);
                samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / rate) * env * 0.3 * short.MaxValue));
            }
        }
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write(s);
        return ms.ToArray();
    }
}
