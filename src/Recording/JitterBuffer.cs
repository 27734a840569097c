using NAudio.Wave;

namespace Clip.Recording;

/// <summary>Holds a source's audio back until a cushion has built up, so the pump doesn't read the
/// queue dry. Paired with ToSampleProvider instead of WaitForMore, which would stall the pump and
/// skew A/V sync, it silence-pads rather than blocks (Underruns counts the pads).</summary>
sealed class JitterBuffer : IWaveProvider
{
    private readonly BufferedWaveProvider _buf;
    private readonly int _cushionBytes;
    private bool _primed;

    public JitterBuffer(WaveFormat format, TimeSpan cushion)
    {
        WaveFormat = format;
        // Dropping overflow caps memory at 3 s of backlog if reads stall, at the cost of losing
        // audio.
        _buf = new BufferedWaveProvider(format)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(3),
            ReadFully = false,
        };
        // Rounded down to whole blocks so reads never split a sample frame; at 48 kHz 32-bit
        // stereo, 100 ms is 38400 bytes.
        _cushionBytes = (int)(format.AverageBytesPerSecond * cushion.TotalSeconds) / format.BlockAlign * format.BlockAlign;
    }

    public WaveFormat WaveFormat { get; }
    public int Underruns { get; private set; }

    public void Add(byte[] data, int count) => _buf.AddSamples(data, 0, count);

    public int Read(byte[] buffer, int offset, int count)
    {
        if (!_primed)
        {
            if (_buf.BufferedBytes < _cushionBytes)
            {
                Array.Clear(buffer, offset, count);
                // Silence is returned until the cushion fills, so early reads never consume a
                // barely-filled queue.
                return count;
            }
            _primed = true;
        }

        var n = _buf.Read(buffer, offset, count);
        if (n < count) // underrun: keep the frame rate constant, re-prime to rebuild the cushion
        {
            Array.Clear(buffer, offset + n, count - n);
            // Re-priming after a shortfall rebuilds the full cushion before real audio resumes,
            // trading a short gap for fewer repeated dropouts.
            _primed = false;
            Underruns++;
        }
        return count;
    }
}
