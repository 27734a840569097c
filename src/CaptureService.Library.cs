using Clip.Guides;
using Clip.Library;
using Clip.Model;
using Clip.Share;

namespace Clip;

/// <summary>What the library, sharing and guides ask of the service: step guides, pictures from a
/// phone, and news of comments on shared clips.</summary>
public sealed partial class CaptureService
{
    /// <summary>A step guide from the given captures: written (AI when set up, else offline), saved
    /// into the captures' Guides folder, and opened for editing.</summary>
    public async Task WriteGuideAsync(IReadOnlyList<ClipDocument> docs)
    {
        OpenGuide(await GuideBuilder.BuildAsync(docs, Ai), docs);
    }

    /// <summary>A written guide saved into the captures' Guides folder and opened for editing.</summary>
    void OpenGuide(Guide guide, IReadOnlyList<ClipDocument> docs)
    {
        var folder = Path.Combine(AppPaths.CapturesDir, "Guides", AppPaths.SafeFileName($"{guide.Title} {DateTime.Now:yyyy-MM-dd HH.mm.ss}", "Guide"));
        GuideBuilder.Write(guide, docs, folder);
        new GuideWindow(guide, docs, folder).Show();
    }

    /// <summary>The send-from-phone window; each picture that arrives becomes a capture of its own.</summary>
    public PhoneDropWindow OpenPhoneDrop()
    {
        var window = new PhoneDropWindow((img, name) =>
        {
            var doc = new ClipDocument { Original = img };
            doc.Meta.App = "Phone";
            doc.Meta.WindowTitle = Path.GetFileNameWithoutExtension(name);
            doc.Meta.Tags = ["from phone"];
            SaveNewAndOpen(doc);
        });
        window.Show();
        return window;
    }

    /// <summary>How many new comments arrived on this person's shared clips since the last check; a notice says so.</summary>
    public async Task<int> CheckFeedbackAsync()
    {
        var fresh = await Collaboration.NewFeedbackAsync();
        int count = fresh.Sum(f => f.fresh);
        if (count > 0)
        {
            var top = fresh.OrderByDescending(f => f.fresh).First().share;
            Balloon("New comments", count == 1 ? $"1 new comment on “{top.Title}”" : $"{count} new comments, on “{top.Title}” and more",
                () => Ui.Prompt.Shell(top.Url));
        }
        return count;
    }
}
