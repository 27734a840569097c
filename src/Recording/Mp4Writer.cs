using System.Collections.Concurrent;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Security.Cryptography;
using Windows.Storage;

namespace Clip.Recording;

/// <summary>Writes an H.264 + AAC MP4 from BGRA frames and 16-bit PCM. The frames and the sound are
/// handed to the system transcoder through a MediaStreamSource, which pulls them as it encodes.
/// Finish (or Dispose) ends both streams and waits until the file is complete.</summary>
public sealed class Mp4Writer : IDisposable
{
    private readonly int _w, _h, _rate, _channels;
    private readonly Feed _video = new(), _audio = new();
    private readonly Task _done;
    private bool _finished;

    public Mp4Writer(string path, int width, int height, int fps, bool includeAudio, int sampleRate, int channels, int? bitrate = null)
    {
        _w = width; _h = height; _rate = sampleRate; _channels = channels;
        var raw = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)width, (uint)height);
        raw.FrameRate.Numerator = (uint)fps; raw.FrameRate.Denominator = 1;
        // MF_MT_DEFAULT_STRIDE: rows run top-down.
        raw.Properties[new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6")] = (uint)(width * 4);
        var source = includeAudio
            ? new MediaStreamSource(new VideoStreamDescriptor(raw), new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm((uint)sampleRate, (uint)channels, 16)))
            : new MediaStreamSource(new VideoStreamDescriptor(raw));
        source.BufferTime = TimeSpan.Zero;
        source.SampleRequested += (_, e) => (e.Request.StreamDescriptor is VideoStreamDescriptor ? _video : _audio).Serve(e.Request);

        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video.Width = (uint)width; profile.Video.Height = (uint)height;
        profile.Video.FrameRate.Numerator = (uint)fps; profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1; profile.Video.PixelAspectRatio.Denominator = 1;
        // Without a fixed rate: about 0.1 bit per pixel per frame, which keeps screen text sharp.
        profile.Video.Bitrate = (uint)(bitrate ?? Math.Clamp(width * height * fps / 10, 1_000_000, 16_000_000));
        if (includeAudio) profile.Audio = AudioEncodingProperties.CreateAac((uint)sampleRate, (uint)channels, 192000);
        else profile.Audio = null;

        File.Create(path).Dispose();
        // Prepared before the constructor returns: a size or codec the encoder refuses fails here, so the
        // recording doesn't start.
        var preparing = Task.Run(async () =>
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            try
            {
                var prepared = await new MediaTranscoder { HardwareAccelerationEnabled = true }
                    .PrepareMediaStreamSourceTranscodeAsync(source, stream, profile);
                if (!prepared.CanTranscode) throw new InvalidOperationException("Can't encode MP4: " + prepared.FailureReason);
                return (prepared, stream);
            }
            catch { stream.Dispose(); throw; }
        });
        if (Task.WaitAny([preparing], TimeSpan.FromSeconds(15)) < 0)
        {
            preparing.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion) t.Result.stream.Dispose(); else _ = t.Exception;
                try { File.Delete(path); } catch { }
            });   // the file is let go, and deleted, whenever it ends
            throw new TimeoutException("The MP4 encoder didn't get ready.");
        }
        // A failed start leaves no empty file for the library to list.
        if (!preparing.IsCompletedSuccessfully) try { File.Delete(path); } catch { }
        var (prepared, stream) = preparing.GetAwaiter().GetResult();
        // Run off the caller's thread, so a blocking Finish on the UI thread can't deadlock on it.
        _done = Task.Run(async () =>
        {
            using (stream)
            {
                await prepared.TranscodeAsync();
                await stream.FlushAsync();
            }
        });
        // A failed encoder takes no more samples: writers waiting for room stop waiting.
        _done.ContinueWith(_ => { _video.Fail(); _audio.Fail(); }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Writes the width×height block at (x, y) of a larger BGRA buffer, stamped at <paramref name="at"/>.</summary>
    public void WriteVideo(byte[] bgra, int stride, int x, int y, TimeSpan at, TimeSpan duration)
    {
        // The encoder has failed: Finish reports it; nothing more is queued meanwhile.
        if (_done.IsFaulted) return;
        var frame = new byte[_w * _h * 4];
        for (int row = 0; row < _h; row++)
            Buffer.BlockCopy(bgra, (y + row) * stride + x * 4, frame, row * _w * 4, _w * 4);
        var s = MediaStreamSample.CreateFromBuffer(CryptographicBuffer.CreateFromByteArray(frame), at);
        s.Duration = duration;
        s.KeyFrame = true;
        _video.Add(s, _audio);
    }

    /// <summary><paramref name="count"/> is the number of interleaved 16-bit samples.</summary>
    public void WriteAudio(short[] pcm, int count, TimeSpan at)
    {
        if (_done.IsFaulted) return;
        var bytes = new byte[count * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        var s = MediaStreamSample.CreateFromBuffer(CryptographicBuffer.CreateFromByteArray(bytes), at);
        s.Duration = TimeSpan.FromSeconds((double)count / _channels / _rate);
        _audio.Add(s, _video);
    }

    /// <summary>Ends both streams and waits for the transcoder to close the file.</summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        _video.End(); _audio.End();
        _done.GetAwaiter().GetResult();
    }

    public void Dispose() => Finish();

    /// <summary>One stream's queue: a request waits (deferred) for the next sample; after End, an
    /// empty request marks the end of the stream.</summary>
    private sealed class Feed
    {
        private readonly ConcurrentQueue<MediaStreamSample> _queue = new();
        private MediaStreamSourceSampleRequest? _waiting;
        private MediaStreamSourceSampleRequestDeferral? _deferral;
        private bool _ended;

        public void Serve(MediaStreamSourceSampleRequest request)
        {
            lock (this)
            {
                if (_queue.TryDequeue(out var s)) { request.Sample = s; Monitor.PulseAll(this); }
                else if (!_ended) { _waiting = request; _deferral = request.GetDeferral(); }
            }
        }

        public void Add(MediaStreamSample s, Feed other)
        {
            lock (this)
            {
                // A writer faster than the encoder waits, unless the encoder is waiting for the other stream.
                while (_queue.Count >= 8 && other._waiting is null && !_ended) Monitor.Wait(this, 50);
                if (_waiting is null) { _queue.Enqueue(s); return; }
                _waiting.Sample = s;
                Release();
            }
        }

        public void Fail()
        {
            lock (this) { _ended = true; Monitor.PulseAll(this); }
        }

        public void End()
        {
            lock (this) { _ended = true; if (_waiting is not null) Release(); }
        }

        private void Release()
        {
            var d = _deferral;
            _waiting = null; _deferral = null;
            d!.Complete();
        }
    }
}
