using Clip.Ai;
using Clip.Guides;
using Clip.Library;
using Clip.Video;

namespace Clip;

/// <summary>What the video side asks of the service: opening a recording in the video window.</summary>
public sealed partial class CaptureService
{
    /// <summary>Opens a video or GIF in the video window. Its frames go to the editor, its guides
    /// open for editing, and with "Transcribe recordings when they stop" (or "Write a title and summary")
    /// a video without a transcript is transcribed in the background while it shows (then summed up).</summary>
    public void OpenMedia(string path)
    {
        var vw = new VideoWindow(path, Library, doc => SaveNewAndOpen(doc))   // "Save frame": a capture of its own
        {
            AiSource = () => Ai,
            GuideWriter = (docs, guide) => { OpenGuide(guide, docs); return Task.CompletedTask; },
        };
        vw.LibraryChanged += (_, _) => NotifyLibraryChanged();
        vw.Show();
        vw.Activate();
        if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) && !File.Exists(Path.ChangeExtension(path, ".srt"))
            && Transcriber.Available && (AiSettings.Load().AutoTranscribe || AiSettings.Load().AutoSummary))
            _ = TranscribeRecordingAsync(vw, path);
    }

    async Task TranscribeRecordingAsync(VideoWindow vw, string path)
    {
        vw.ShowTranscribing(TimeSpan.Zero);
        var segs = await TranscribeInBackgroundAsync(path, wait: true, progress: new Progress<TimeSpan>(vw.ShowTranscribing));
        vw.TranscriptDone(segs);
        if (segs is { Count: > 0 } && AiSettings.Load().AutoSummary) vw.ShowSummary(await VideoSummaries.MakeAsync(path, segs, Ai));
    }
}
