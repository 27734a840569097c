using Clip.Ai;

namespace Clip;

/// <summary>What the self-test asks of the service for recordings made without the video window.</summary>
public sealed partial class CaptureService
{
    /// <summary>Transcribes a recording as OpenMedia's background transcription does, without a window:
    /// the .srt and the words beside it, the spoken text in the library's index. With wait the call
    /// returns the segments once done; otherwise it returns null at once and calls onChanged when done.</summary>
    public async Task<List<TranscriptSegment>?> TranscribeInBackgroundAsync(string media, Action? onChanged = null, bool wait = false, IProgress<TimeSpan>? progress = null)
    {
        var work = Transcribe();
        return wait ? await work : null;

        async Task<List<TranscriptSegment>?> Transcribe()
        {
            try
            {
                var segs = await Transcriber.TranscribeAsync(media, progress);
                File.WriteAllText(Path.ChangeExtension(media, ".srt"), Transcriber.ToSrt(segs));
                Transcriber.SaveWords(media, segs);
                Library.SetMediaText(media, Transcriber.ToText(segs));
                NotifyLibraryChanged();
                onChanged?.Invoke();
                return segs;
            }
            catch { return null; }
        }
    }
}
