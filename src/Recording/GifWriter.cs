namespace Clip.Recording;

/// <summary>Writes a looping animated GIF straight from the BGRA frames the capture already produced.
/// Each frame is reduced to a 32768‑cell (5‑5‑5) colour histogram, its 256 most common cells become the
/// frame's local palette, every pixel maps to its nearest palette entry, and the indexes are encoded
/// with the LZW the format is defined by.</summary>
public sealed class GifWriter : IDisposable
{
    private Stream _out;
    private readonly int _w, _h;
    private bool _header;
    private readonly bool _loop;

    public GifWriter(string path, int width, int height, bool loop = true)
    { _out = File.Create(path); _w = width; _h = height; _loop = loop; }

    /// <summary>
    /// Reads a _w×_h block at (x, y), with stride in bytes. Every frame uses the same size.
    /// </summary>
    public void AddFrame(byte[] bgra, int stride, int x, int y, int delayMs)
    {
        var (palette, indexes) = Quantize(bgra, stride, x, y);
        // The header is written on the first frame, so a writer given no frames leaves a zero-byte
        // file.
        if (!_header) WriteHeader();

        // Block size 4, packed byte 0: no disposal method and no transparency flag.
        _out.Write([0x21, 0xF9, 4, 0]);                                    // graphic control, no disposal
        // For example, 33 ms becomes 3 cs. Anything under 20 ms is raised to 2 cs.
        WriteShort(Math.Max(2, delayMs / 10));                             // delay in centiseconds
        _out.Write([0, 0]);                                                // transparent index (unused), block terminator
        _out.WriteByte(0x2C);                                              // image separator
        WriteShort(0); WriteShort(0); WriteShort(_w); WriteShort(_h);      // sub‑image = the whole canvas
        // Bit 7 flags a local table. The size field 7 means 2^(7+1) = 256 entries, matching the
        // 768-byte palette.
        _out.WriteByte(0x87);                                              // local colour table, 256 entries
        _out.Write(palette);
        Lzw(indexes, 8);
    }

    void WriteHeader()
    {
        _header = true;
        _out.Write("GIF89a"u8);
        WriteShort(_w); WriteShort(_h);
        _out.Write([0x70, 0, 0]);                                          // no global table; 8‑bit depth
        if (_loop)                                                         // NETSCAPE2.0: loop forever
        {
            // A sub-block of 3 bytes: id 1, a little-endian loop count of 0 (forever), then the
            // terminator.
            _out.Write([0x21, 0xFF, 0x0B]); _out.Write("NETSCAPE2.0"u8); _out.Write([3, 1, 0, 0, 0]);
        }
    }

    /// <summary>
    /// Little-endian. Only the low 16 bits of v are written.
    /// </summary>
    void WriteShort(int v) { _out.WriteByte((byte)v); _out.WriteByte((byte)(v >> 8)); }

    (byte[] palette, byte[] indexes) Quantize(byte[] px, int stride, int ox, int oy)
    {
        // 5‑5‑5 histogram, then the 256 most common cells become the palette; each cell is shown as its
        // own colour scaled back to 8 bits, and every pixel maps to its nearest palette entry.
        var hist = new int[1 << 15];
        for (int row = 0; row < _h; row++)
        {
            int o = (oy + row) * stride + ox * 4;
            for (int col = 0; col < _w; col++)
            {
                int i = o + col * 4;
                // In BGRA, byte 2 is red, byte 1 green and byte 0 blue. Their top 5 bits form the
                // cell r<<10 | g<<5 | b.
                hist[((px[i + 2] >> 3) << 10) | ((px[i + 1] >> 3) << 5) | (px[i] >> 3)]++;
            }
        }
        // OrderByDescending is stable, so tied cells keep ascending order. With fewer than 256
        // cells, the remaining palette entries stay black and unreferenced.
        var top = Enumerable.Range(0, 1 << 15).Where(c => hist[c] > 0).OrderByDescending(c => hist[c]).Take(256).ToArray();
        var palette = new byte[768];
        for (int i = 0; i < top.Length; i++)
        {
            int c = top[i];
            // Scales 5 bits back to 8: 31 becomes 255 and 16 becomes 131.
            palette[i * 3] = (byte)(((c >> 10) & 31) * 255 / 31);
            palette[i * 3 + 1] = (byte)(((c >> 5) & 31) * 255 / 31);
            palette[i * 3 + 2] = (byte)((c & 31) * 255 / 31);
        }

        // Each cell's nearest palette entry is looked up once and cached.
        var lut = new short[1 << 15];
        // A short is used so −1 can mark an uncached cell while real indexes span 0–255.
        Array.Fill(lut, (short)-1);
        var indexes = new byte[_w * _h];
        for (int row = 0; row < _h; row++)
        {
            int o = (oy + row) * stride + ox * 4;
            for (int col = 0; col < _w; col++)
            {
                int i = o + col * 4;
                int c = ((px[i + 2] >> 3) << 10) | ((px[i + 1] >> 3) << 5) | (px[i] >> 3);
                if (lut[c] < 0) lut[c] = Nearest(c, top);
                indexes[row * _w + col] = (byte)lut[c];
            }
        }
        return (palette, indexes);
    }

    static short Nearest(int c, int[] top)
    {
        int r = (c >> 10) & 31, g = (c >> 5) & 31, b = c & 31;
        int best = 0, bestD = int.MaxValue;
        for (int i = 0; i < top.Length; i++)
        {
            int cc = top[i];
            int dr = r - ((cc >> 10) & 31), dg = g - ((cc >> 5) & 31), db = b - (cc & 31);
            // Distances are in 5-bit units. An exact match ends the search.
            int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;               // luma‑weighted: eyes first
            if (d < bestD) { bestD = d; best = i; if (d == 0) break; }
        }
        return (short)best;
    }

    void Lzw(byte[] data, int minCode)
    {
        _out.WriteByte((byte)minCode);
        var sub = new MemoryStream();
        // With minCode 8, clear is 256, end is 257, the first new code is 258, and codes start at
        // 9 bits.
        int clear = 1 << minCode, end = clear + 1;
        int next = end + 1, size = minCode + 1;
        var dict = new Dictionary<int, int>();
        int bitBuf = 0, bitCount = 0;
        void Emit(int code)
        {
            // Codes are packed least-significant bit first, and each full byte is flushed as it
            // fills.
            bitBuf |= code << bitCount; bitCount += size;
            while (bitCount >= 8) { sub.WriteByte((byte)(bitBuf & 255)); bitBuf >>= 8; bitCount -= 8; }
        }
        Emit(clear);
        int prefix = data.Length == 0 ? 0 : data[0];
        for (int i = 1; i < data.Length; i++)
        {
            int k = data[i];
            // The prefix is below 4096 and is shifted past the 8-bit symbol, so each (prefix,
            // symbol) pair gets its own key.
            int ck = (prefix << 8) | k;
            if (dict.TryGetValue(ck, out int code)) { prefix = code; continue; }
            Emit(prefix);
            // At 4096 codes the table is full, so emit clear and reset rather than exceed 12 bits.
            if (next < 4096)
            {
                dict[ck] = next++;
                if (next > (1 << size) && size < 12) size++;
            }
            else { Emit(clear); dict.Clear(); next = end + 1; size = minCode + 1; }
            prefix = k;
        }
        Emit(prefix); Emit(end);
        // Flushes the last partial byte.
        if (bitCount > 0) sub.WriteByte((byte)(bitBuf & 255));
        var bytes = sub.ToArray();
        for (int i = 0; i < bytes.Length; i += 255)                        // sub‑blocks, ≤255 each
        {
            int n = Math.Min(255, bytes.Length - i);
            _out.WriteByte((byte)n); _out.Write(bytes, i, n);
        }
        // A zero-length sub-block ends the image data.
        _out.WriteByte(0);
    }

    public void Dispose()
    {
        // The trailer is written only if a header went out.
        if (_header) _out.WriteByte(0x3B);                                 // trailer
        _out.Dispose();
    }
}
