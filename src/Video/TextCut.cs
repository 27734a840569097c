using Clip.Ai;

namespace Clip.Video;

/// <summary>Edit a video by its words: which stretches of time stay when words are cut,
/// and where a moment of the source lands in the cut video.</summary>
public static class TextCut
{
    static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
        { "um", "umm", "uh", "uhh", "uhm", "erm", "er", "err", "ah", "ahh", "hmm", "hm", "mm", "mmm", "eh" };

    /// <summary>A hesitation sound ("um,", "Uh", "erm"), whatever its case and punctuation.</summary>
    public static bool IsFiller(string word) =>
        Fillers.Contains(new string(word.Where(char.IsLetter).ToArray()).ToLowerInvariant());

    public static bool IsFiller(TranscriptWord w) => IsFiller(w.Text);

    /// <summary>The stretches of the video to keep, in order: each removed word leaves a hole
    /// over its span; with <paramref name="shortenPauses"/> every silence between kept words
    /// longer than <paramref name="maxPause"/> seconds is cut down to that, and the silence before
    /// the first and after the last kept word to half of it.</summary>
    public static List<(TimeSpan Start, TimeSpan End)> KeepRanges(IReadOnlyList<TranscriptWord> words, ISet<int> removed,
        TimeSpan duration, bool shortenPauses, double maxPause)
    {
        var cuts = new List<(double From, double To)>();
        for (int i = 0; i < words.Count; i++)
            if (removed.Contains(i)) cuts.Add((words[i].Start.TotalSeconds, words[i].End.TotalSeconds));
        if (shortenPauses)
        {
            double end = duration.TotalSeconds, half = maxPause / 2, last = 0;
            bool first = true;
            foreach (var w in words.Where((_, i) => !removed.Contains(i)))
            {
                double from = first ? last : last + half, to = w.Start.TotalSeconds - half;
                if (w.Start.TotalSeconds - last > (first ? half : maxPause) && to > from) cuts.Add((from, to));
                last = Math.Max(last, w.End.TotalSeconds);
                first = false;
            }
            if (!first && end - last > half) cuts.Add((last + half, end));
        }

        var keep = new List<(TimeSpan Start, TimeSpan End)>();
        double at = 0;
        foreach (var (from, to) in cuts.OrderBy(c => c.From))
        {
            if (from > at) keep.Add((TimeSpan.FromSeconds(at), TimeSpan.FromSeconds(Math.Min(from, duration.TotalSeconds))));
            at = Math.Max(at, to);
        }
        if (at < duration.TotalSeconds) keep.Add((TimeSpan.FromSeconds(at), duration));
        return keep.Where(k => k.End > k.Start).ToList();
    }

    /// <summary>Where source time <paramref name="t"/> lands in the video made of <paramref name="keep"/>;
    /// null when it falls in a cut.</summary>
    public static TimeSpan? Map(IReadOnlyList<(TimeSpan Start, TimeSpan End)> keep, TimeSpan t)
    {
        var before = TimeSpan.Zero;
        foreach (var (start, end) in keep)
        {
            if (t >= start && t <= end) return before + (t - start);
            before += end - start;
        }
        return null;
    }
}
