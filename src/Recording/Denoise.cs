using NAudio.Wave;

namespace Clip.Recording;

/// <summary>Adaptive spectral noise suppression — a band‑gating Wiener filter.
///
/// A short‑time Fourier transform (1024‑sample square‑root‑Hann frames at 50% overlap, used for both
/// analysis and synthesis) gives a per‑bin power estimate. The noise floor of each bin is tracked as a
/// slowly rising minimum of its smoothed power (a simplified minimum‑statistics estimator), so it adapts
/// as the room changes. Each bin is then attenuated by a Wiener gain, 1 − Strength·noise/power, floored
/// at Floor (≈ ‑22 dB by default) so noisy passages are thinned rather than nulled into the warbling
/// musical‑noise of naive subtraction. Gains are smoothed across frames. Strength is a dial; Floor is
/// the depth of the duck.</summary>
public sealed class SpectralDenoiser
{
    const int N = 1024, Hop = 512, Bins = N / 2 + 1;
    /// <summary>
    /// Applying sqrt-Hann at both analysis and synthesis multiplies to a periodic Hann. Copies of
    /// it at 50% overlap sum to 1, so overlap-add needs no gain correction.
    /// </summary>
    static readonly float[] Window = Enumerable.Range(0, N).Select(i => (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N))).ToArray(); // COLA at 50%

    public float Strength { get; set; } = 2.0f;      // isolation over the estimated floor (1 = balanced, 2 = decisive)
    /// <summary>
    /// 20·log10(0.08) ≈ −21.9 dB.
    /// </summary>
    public float Floor { get; set; } = 0.08f;        // gain floor ≈ ‑22 dB

    /// <summary>
    /// The first half holds the previous hop and new samples fill the second half. It starts as
    /// zeros.
    /// </summary>
    readonly float[] _in = new float[N];             // the analysis frame, hopped one Hop at a time
    int _fill;
    int _frames;
    readonly float[] _ola = new float[N];            // overlap‑add accumulator
    readonly Queue<float> _out = new();
    readonly float[] _noise = new float[Bins];       // running noise power estimate per bin
    readonly float[] _gain = new float[Bins];        // smoothed Wiener gain per bin
    readonly float[] _smooth = new float[Bins];      // a short running mean of power, for the minimum tracker
    readonly float[] _min = new float[Bins];
    readonly double[] _re = new double[N], _im = new double[N];

    public SpectralDenoiser()
    {
        Array.Fill(_gain, 1f);
        // The queue starts with N zeros. Each frame enqueues Hop samples before that call's
        // dequeue, so the queue never runs dry.
        for (int i = 0; i < N; i++) _out.Enqueue(0f);    // one frame of latency keeps the stream unbroken
    }

    /// <summary>One sample in, one cleaned sample out. The output runs one analysis frame behind the
    /// input.</summary>
    public float Process(float x)
    {
        _in[Hop + _fill] = x;
        if (++_fill == Hop) { Frame(); _fill = 0; }
        return _out.Dequeue();
    }

    void Frame()
    {
        for (int i = 0; i < N; i++) { _re[i] = _in[i] * Window[i]; _im[i] = 0; }
        Fft(_re, _im, false);
        _frames++;

        for (int b = 0; b < Bins; b++)
        {
            double p = _re[b] * _re[b] + _im[b] * _im[b];
            // The first frame seeds the average. After that it is a 70/30 blend per frame.
            _smooth[b] = _frames == 1 ? (float)p : (float)(_smooth[b] * 0.70 + p * 0.30);

            // Minimum statistics (Martin 2001, simplified): the quietest the smoothed power has been
            // recently is the floor, drifting upward very slowly so a change in the room is followed.
            _min[b] = _frames == 1 ? _smooth[b] : Math.Min(_min[b] * 1.003f + 1e-12f, _smooth[b]);
            // The minimum lies below the mean noise power, and ×4 lifts it. _min may rise 0.3% per
            // frame, about ×1.32 per second at 48 kHz. The 1e-12 lets it climb from zero.
            _noise[b] = _min[b] * 4f;

            // With Strength 2, power at 10× the noise gives 0.8, and power at or below 2× the
            // noise falls to Floor. Zero power takes Floor directly, avoiding a division by zero.
            double w = p > 0 ? Math.Max(Floor, 1 - Strength * _noise[b] / p) : Floor;
            _gain[b] = (float)(_gain[b] * 0.55 + w * 0.45);      // slow the gain so it can't buzz
            _re[b] *= _gain[b]; _im[b] *= _gain[b];
            // Bins 1…N/2−1 are written as conjugates into N−b so the inverse is real. DC and
            // Nyquist have no mirror.
            if (b > 0 && b < Bins - 1) { _re[N - b] = _re[b]; _im[N - b] = -_im[b]; }   // mirror: stay real
        }

        Fft(_re, _im, true);
        for (int i = 0; i < N; i++) _ola[i] += (float)(_re[i] * Window[i]);
        // The first half now has both overlapping frames summed and is final. The second half
        // waits for the next frame.
        for (int i = 0; i < Hop; i++) _out.Enqueue(_ola[i]);

        // Shift the pending half down, zero the freed half, then slide the input by one hop.
        Array.Copy(_ola, Hop, _ola, 0, Hop);
        Array.Clear(_ola, Hop, Hop);
        Array.Copy(_in, Hop, _in, 0, Hop);
    }

    /// <summary>Iterative radix‑2 Cooley–Tukey. O(N log N), in place, no allocation.</summary>
    internal static void Fft(double[] re, double[] im, bool inverse)
    {
        // n must be a power of two for the bit reversal and the radix-2 stages.
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Counts j in bit-reversed order. For n = 8, i = 1 gives j = 4 and i = 3 gives j = 6.
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, c = i + k + len / 2;
                    double tr = re[c] * cr - im[c] * ci, ti = re[c] * ci + im[c] * cr;
                    re[c] = re[a] - tr; im[c] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    // The twiddle is advanced by multiplying by (wr, wi), avoiding Cos and Sin per
                    // k.
                    double t = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = t;
                }
            }
        }
        // Only the inverse divides by n, so a forward transform followed by an inverse returns the
        // input.
        if (inverse) for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
    }
}

/// <summary>An NAudio sample provider that runs each channel of its source through its own
/// denoiser.</summary>
public sealed class DenoiseSampleProvider : NAudio.Wave.ISampleProvider
{
    private NAudio.Wave.ISampleProvider _source;
    readonly SpectralDenoiser[] _ch;
    public DenoiseSampleProvider(NAudio.Wave.ISampleProvider source)
    {
        _source = source;
        // One denoiser per channel. Its state carries across Read calls.
        _ch = Enumerable.Range(0, source.WaveFormat.Channels).Select(_ => new SpectralDenoiser()).ToArray();
    }
    public WaveFormat WaveFormat => _source.WaveFormat;
    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        int ch = _ch.Length;
        // Samples are interleaved, so i % ch is the channel only when each Read starts on a frame
        // boundary.
        for (int i = 0; i < n; i++) buffer[offset + i] = _ch[i % ch].Process(buffer[offset + i]);
        return n;
    }
}
