/*
 * Checks the recording pieces by their output. GIF files from GifWriter are parsed back by a small
 * decoder here. The spectral denoiser gets synthetic noise and a tone, and the jitter buffer is
 * driven byte by byte. The audio mixer gets a fake input that the test controls, and quiet mode
 * runs through read and write hooks. Read walks the GIF block structure and Lzw decodes each
 * frame, so palette lookups can be compared with the pixels sent in. Tests that set hooks or
 * settings undo them in finally blocks or through SettingsInTemp.
 */
using Clip.Recording;
using NAudio.Wave;
using Xunit;

namespace Clip.Tests;

public class GifWriterTests
{
    // A minimal GIF reader: per frame its delay (cs), local palette and LZW-decoded indexes.
    static List<(int Delay, byte[] Palette, byte[] Indexes)> Read(byte[] g, out bool loop)
    {
        var frames = new List<(int, byte[], byte[])>();
        loop = false;
        // Parsing starts right after the 13-byte signature and logical screen descriptor, and no
        // global colour table is skipped, so only files whose frames each carry a local palette
        // read correctly. delay keeps the latest graphic-control value and is attached to the next
        // image.
        int p = 13, delay = 0;
        // Joins the data sub-blocks at p: each starts with a length byte, and a zero length ends
        // the run, leaving p just past it.
        byte[] Blocks()
        {
            var ms = new MemoryStream();
            for (int n; (n = g[p++]) != 0; p += n) ms.Write(g, p, n);
            return ms.ToArray();
        }
        // 0x3B is the GIF trailer; every other block is either an extension (0x21) or an image
        // descriptor.
        while (g[p] != 0x3B)
        {
            if (g[p] == 0x21)
            {
                int label = g[p + 1]; p += 2;
                var b = Blocks();
                // In a graphic control extension the delay is little-endian in data bytes 1 and 2,
                // in hundredths of a second.
                if (label == 0xF9) delay = b[1] | b[2] << 8;
                // An application extension whose 11-byte identifier reads NETSCAPE2.0 is the
                // looping block; its presence alone sets loop.
                if (label == 0xFF && System.Text.Encoding.ASCII.GetString(b, 0, 11) == "NETSCAPE2.0") loop = true;
                continue;
            }
            int w = g[p + 5] | g[p + 6] << 8, h = g[p + 7] | g[p + 8] << 8, flags = g[p + 9];
            p += 10;
            // The low three flag bits size the local palette: with 7, 2 << 7 = 256 entries, so 768
            // RGB bytes are sliced off.
            var pal = g[p..(p + 3 * (2 << (flags & 7)))]; p += pal.Length;
            int min = g[p++];
            frames.Add((delay, pal, Lzw(Blocks(), min, w * h)));
        }
        return frames;
    }

    /// <summary>
    /// Codes are packed least-significant bit first, start at min + 1 bits and grow to at most 12.
    /// With min = 8 the clear code is 256, the end code 257, the first free entry 258, and codes
    /// start 9 bits wide.
    /// </summary>
    static byte[] Lzw(byte[] d, int min, int count)
    {
        var o = new List<byte>(count);
        int clear = 1 << min, size = min + 1, next = clear + 2, bits = 0, acc = 0, pos = 0;
        var dict = new List<byte[]>();
        // Reset rebuilds the single-byte roots plus slots for the clear and end codes, so
        // dict.Count and next stay equal as entries are added.
        void Reset() { dict.Clear(); for (int i = 0; i < clear + 2; i++) dict.Add([(byte)i]); size = min + 1; next = clear + 2; }
        Reset();
        byte[]? prev = null;
        while (true)
        {
            while (bits < size) { acc |= d[pos++] << bits; bits += 8; }
            int code = acc & ((1 << size) - 1); acc >>= size; bits -= size;
            if (code == clear) { Reset(); prev = null; continue; }
            if (code == clear + 1) break;
            // A code one past the table is an entry used in the same step that defines it, so it
            // must be the previous string plus that string's first byte.
            byte[] e = code < dict.Count ? dict[code] : [.. prev!, prev![0]];
            o.AddRange(e);
            // Nothing is added right after a clear, because prev is null. The width grows when
            // next reaches the current power of two: with min = 8, after 254 additions next is 512
            // and codes become 10 bits. At 4096 entries the table stops growing until a clear
            // arrives.
            if (prev != null && next < 4096) { dict.Add([.. prev, e[0]]); if (++next == 1 << size && size < 12) size++; }
            prev = e;
        }
        return o.ToArray();
    }

    static string Temp() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");

    [Fact]
    public void LoopBlockAndCentisecondDelays()
    {
        // Runs once with the looping block requested and once without, so the block must appear
        // only when asked for.
        foreach (var loop in new[] { true, false })
        {
            var f = Temp();
            // 4×4 pixels at 4 bytes each; the 16 passed below is the row stride.
            var px = new byte[4 * 4 * 4];
            using (var w = new GifWriter(f, 4, 4, loop))
            {
                w.AddFrame(px, 16, 0, 0, 100);
                w.AddFrame(px, 16, 0, 0, 5);
            }
            var frames = Read(File.ReadAllBytes(f), out var looped);
            Assert.Equal(loop, looped);
            // A last argument of 100 reads back as 10 centiseconds, and 5 reads back as 2 rather
            // than 0.
            Assert.Equal([10, 2], frames.Select(x => x.Delay));
            File.Delete(f);
        }
    }

    [Fact]
    public void NoFramesGivesEmptyFile()
    {
        var f = Temp();
        new GifWriter(f, 8, 8).Dispose();
        // A writer disposed without frames leaves a zero-byte file, with no header or trailer.
        Assert.Equal(0, new FileInfo(f).Length);
        File.Delete(f);
    }

    [Fact]
    public void LargeFrameResetsTableAndDecodes()
    {
        // 256 exact 5-5-5 colours in noise: far more than 4096 codes, so the table is cleared mid-frame.
        const int W = 200, H = 150, Stride = W * 4 + 8;
        var rnd = new Random(7);
        var px = new byte[(H + 2) * Stride];
        var want = new int[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // r = c >> 4 and g = c & 15 give 256 distinct pairs, so every colour differs and
                // an 8-bit palette can hold them all exactly. For c = 37: r = 2, g = 5, b = 259 &
                // 31 = 3.
                int c = rnd.Next(256), r = c >> 4, g = c & 15, b = (c * 7) & 31;
                int i = (y + 2) * Stride + (x + 1) * 4;
                // Bytes are blue, green, red, and each 5-bit level is widened by * 255 / 31, so c
                // = 37 gives red 16, green 41, blue 24.
                px[i + 2] = (byte)(r * 255 / 31); px[i + 1] = (byte)(g * 255 / 31); px[i] = (byte)(b * 255 / 31);
                want[y * W + x] = px[i + 2] << 16 | px[i + 1] << 8 | px[i];
            }
        var f = Temp();
        using (var w = new GifWriter(f, W, H)) w.AddFrame(px, Stride, 1, 2, 40);
        var (_, pal, idx) = Read(File.ReadAllBytes(f), out _).Single();
        Assert.Equal(W * H, idx.Length);
        // Each decoded index goes through the local palette back to RGB, so a wrong palette entry
        // or LZW code fails here.
        Assert.Equal(want, idx.Select(k => pal[k * 3] << 16 | pal[k * 3 + 1] << 8 | pal[k * 3 + 2]));
        File.Delete(f);
    }
}

public class DenoiseTests
{
    [Fact]
    public void SteadyNoiseDropsAndAToneComesThrough()
    {
        var d = new SpectralDenoiser();
        var rnd = new Random(1);
        double inE = 0, outE = 0, toneE = 0, toneOutE = 0;
        for (int i = 0; i < 48000 * 5; i++)
        {
            // 4 s of noise, then a 1 kHz tone joins it for a second (the output runs 1024 samples behind)
            float tone = i >= 48000 * 4 ? 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * i / 48000) : 0;
            float x = (float)(rnd.NextDouble() - 0.5) * 0.2f, y = d.Process(x + tone);
            // Noise energy is taken only in the fourth second, after three seconds for the
            // denoiser to settle and before the tone starts.
            if (i >= 48000 * 3 && i < 48000 * 4) { inE += x * x; outE += y * y; }
            // The tone window opens 4800 samples (0.1 s) after the tone starts, which keeps the
            // output lag and the onset out; the output here still includes any leftover noise.
            if (i >= 48000 * 4 + 4800) { toneE += tone * tone; toneOutE += y * y; }
        }
        Assert.True(outE < inE * 0.1, $"noise kept {outE / inE:P0}");
        Assert.InRange(toneOutE / toneE, 0.8, 1.2);
    }
}

public class JitterBufferTests
{
    [Fact]
    public void SilentUntilPrimedCountsUnderrunsAndReprimes()
    {
        var fmt = new WaveFormat(48000, 16, 2);                // 100 ms = 19200 bytes
        var j = new JitterBuffer(fmt, TimeSpan.FromMilliseconds(100));
        var ones = Enumerable.Repeat((byte)1, 19200).ToArray();
        var buf = new byte[4000];

        // Add takes only the first 10000 bytes of the array.
        j.Add(ones, 10000);
        Assert.Equal(4000, j.Read(buf, 0, 4000));
        Assert.All(buf, b => Assert.Equal(0, b));           // not primed yet: silence, nothing consumed

        j.Add(ones, 10000);                                  // 20000 buffered ≥ cushion
        var all = new byte[24000];
        // Once primed, the full 24000 requested is returned: the 20000 buffered bytes, then
        // silence, and running dry counts as one underrun.
        Assert.Equal(24000, j.Read(all, 0, 24000));
        Assert.All(all[..20000], b => Assert.Equal(1, b));
        Assert.All(all[20000..], b => Assert.Equal(0, b));
        Assert.Equal(1, j.Underruns);

        j.Add(ones, 10000);                                  // below the cushion again: silence
        j.Read(buf, 0, 4000);
        Assert.All(buf, b => Assert.Equal(0, b));
        // Silence while priming again is not counted as another underrun.
        Assert.Equal(1, j.Underruns);
        j.Add(ones, 10000);
        j.Read(buf, 0, 4000);
        Assert.All(buf, b => Assert.Equal(1, b));
    }
}

public class AudioMixerTests
{
    /// <summary>
    /// DataAvailable fires only when Feed is called, which passes the floats over as raw bytes.
    /// </summary>
    sealed class FakeIn(WaveFormat f) : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = f;
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        public void Feed(float[] s)
        {
            var b = new byte[s.Length * 4];
            Buffer.BlockCopy(s, 0, b, 0, b.Length);
            DataAvailable?.Invoke(this, new WaveInEventArgs(b, b.Length));
        }
        public void StartRecording() { }
        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
        public void Dispose() { }
    }

    [Fact]
    public void PeakFor16BitAndFloat()
    {
        var pcm = new byte[8];
        // Offset 2 is the right channel of the first 16-bit frame, and 16384 / 32768 gives 0.5.
        BitConverter.GetBytes((short)-16384).CopyTo(pcm, 2);
        Assert.Equal(0.5f, AudioMixer.Peak(pcm, 8, new WaveFormat(48000, 16, 2)));
        var fl = new byte[8];
        BitConverter.GetBytes(0.25f).CopyTo(fl, 0);
        BitConverter.GetBytes(-1.5f).CopyTo(fl, 4);
        // A float of -1.5 is reported as 1, so the peak is capped at full scale; with a byte count
        // of 4, only the 0.25 sample is read.
        Assert.Equal(1f, AudioMixer.Peak(fl, 8, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        Assert.Equal(0.25f, AudioMixer.Peak(fl, 4, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
    }

    [Fact]
    public void TimestampsSkipPausedTime()
    {
        var input = new FakeIn(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        var stamps = new List<(TimeSpan At, int Count)>();
        using (var m = new AudioMixer([(input, false)]))
        {
            m.Data += (_, n, at) => { lock (stamps) stamps.Add((at, n)); };
            m.Start();
            Thread.Sleep(400);
            m.Pause(true);
            Thread.Sleep(600);
            m.Pause(false);
            Thread.Sleep(400);
        }
        lock (stamps)
        {
            long frames = 0;
            // Feed is never called, yet audio arrives, so the mixer produces its own stream. Each
            // stamp must equal the frames delivered before it at 48 kHz, so paused time leaves no
            // gap; n counts interleaved stereo samples, hence n / 2 frames.
            foreach (var (at, n) in stamps) { Assert.Equal(frames, Math.Round(at.TotalSeconds * 48000)); frames += n / 2; }
            Assert.InRange(frames / 48000.0, 0.6, 1.25);     // ≈ 0.8 s recorded of 1.4 s wall time
        }
    }

    [Fact]
    public void MonoAt44kComesOutStereoAt48k()
    {
        var input = new FakeIn(WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
        var got = new List<short>();
        using (var m = new AudioMixer([(input, false)]))
        {
            m.Data += (s, n, _) => { lock (got) got.AddRange(s.Take(n)); };
            // One second of a 1 kHz mono sine at 44.1 kHz is queued before Start.
            input.Feed(Enumerable.Range(0, 44100).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * i / 44100)).ToArray());
            m.Start();
            Thread.Sleep(500);
        }
        short[] pcm;
        lock (got) pcm = got.ToArray();
        // 2400 frames is 50 ms at 48 kHz, and the 9600 frames taken span 200 ms.
        var frames = Enumerable.Range(0, pcm.Length / 2).Skip(2400).Take(9600).ToArray();   // 0.2 s after the start
        Assert.Equal(9600, frames.Length);
        Assert.All(frames, i => Assert.Equal(pcm[2 * i], pcm[2 * i + 1]));
        // Counts rising zero crossings, one per cycle, so the count shows the rate conversion kept
        // the pitch.
        int rises = frames.Skip(1).Count(i => pcm[2 * i - 2] < 0 && pcm[2 * i] >= 0);
        Assert.InRange(rises, 198, 202);                     // 1 kHz at 48 kHz: 200 cycles in 9600 frames
    }
}

/// <summary>The restore value lives in the settings, kept in a temporary data folder.</summary>
[Collection("AppPaths")]
public class QuietModeTests : SettingsInTemp
{
    [Fact]
    public void OnlyFromOffAndRestoresOnlyIfStillOn()
    {
        int? state = null;
        var writes = new List<int>();
        // The hooks replace reading and writing the real quiet state; null from ReadHook means the
        // state is unknown.
        QuietMode.ReadHook = () => state;
        QuietMode.WriteHook = v => { writes.Add(v); state = v; };
        try
        {
            Assert.False(QuietMode.Begin());                     // unknown
            state = 1;
            Assert.False(QuietMode.Begin());                     // already on: not ours
            QuietMode.End();
            // After a Begin that declined, End has nothing to undo and writes nothing.
            Assert.Empty(writes);

            state = 0;
            Assert.True(QuietMode.Begin());
            // Taking over from off writes 1 and saves 0 in settings as the value to restore.
            Assert.Equal(0, Ai.AiSettings.Load().QuietRestore);
            QuietMode.End();
            Assert.Equal([1, 0], writes);
            Assert.Null(Ai.AiSettings.Load().QuietRestore);

            Assert.True(QuietMode.Begin());
            state = 2;                                           // the user changed it meanwhile
            QuietMode.End();
            // End writes nothing once the state is no longer 1, so the user's 2 stands.
            Assert.Equal([1, 0, 1], writes);
            Assert.Equal(2, state);
        }
        finally { QuietMode.ReadHook = null!; QuietMode.WriteHook = null!; }
    }

    [Fact]
    public void RestoresAfterCrash()
    {
        var s = Ai.AiSettings.Load(); s.QuietRestore = 0; s.Save();
        int state = 1;
        QuietMode.ReadHook = () => state;
        QuietMode.WriteHook = v => state = v;
        try
        {
            // A restore value still in settings while the state is on means End never ran; the
            // saved 0 is written back and the setting cleared.
            QuietMode.RestoreAfterCrash();
            Assert.Equal(0, state);
            Assert.Null(Ai.AiSettings.Load().QuietRestore);
        }
        finally { QuietMode.ReadHook = null!; QuietMode.WriteHook = null!; }
    }
}
