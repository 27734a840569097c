using Clip.Model;

namespace Clip.Ai;

/// <summary>An AI provider: Claude, or any OpenAI-compatible server (AiRouter picks one from the settings).</summary>
public interface IAiService
{
    string Name { get; }
    bool Configured { get; }
    Task<Description> DescribeAsync(ClipDocument doc, CancellationToken ct = default);
    Task<List<SensitiveItem>> FindSensitiveAsync(ClipDocument doc, CancellationToken ct = default);
    Task<string> BugReportAsync(ClipDocument doc, CancellationToken ct = default);
    Task<Guides.Guide> GuideAsync(IReadOnlyList<ClipDocument> steps, IReadOnlyList<string> hints, CancellationToken ct = default);
    Task<string> SearchKeywordsAsync(string question, CancellationToken ct = default);
    /// <summary>A free answer; onDelta gets the streamed pieces.</summary>
    Task<string> AskAsync(string system, string user, IReadOnlyList<string>? imagePaths = null, Action<string>? onDelta = null, CancellationToken ct = default);
}
