using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Clip.Model;

namespace Clip.Vision;

/// <summary>A private detail found in a picture: its category, the text and the box of its words in image pixels.</summary>
public sealed record RedactHit(string Category, string Text, Rect Box);

/// <summary>
/// Finds private details among OCR words on the device: the words of each line are joined
/// and the category patterns run over the line, with checksums where one exists.
/// </summary>
public static class SmartRedact
{
    // Earlier categories win where two matches overlap. A pattern's "v" group, when present, is the part hidden.
    static readonly (string Category, Regex Pattern, Func<string, bool>? Check)[] Rules =
    [
        ("private_key", R(@"-----BEGIN [A-Z ]*PRIVATE KEY-----"), null),
        ("jwt", R(@"\beyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}"), null),
        ("slack_token", R(@"\bxox[abposr]-[A-Za-z0-9-]{10,}"), null),
        ("github_token", R(@"\b(?:gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,})"), null),
        ("aws_key", R(@"\b(?:AKIA|ASIA)[0-9A-Z]{16}\b"), null),
        ("api_key", R(@"\b(?:[spr]k_(?:live|test)_[A-Za-z0-9]{8,}|sk-[A-Za-z0-9_-]{20,}|AIza[0-9A-Za-z_-]{35})"), null),
        ("email", R(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}"), null),
        ("iban", R(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,3})?\b"), Mod97),
        ("credit_card", R(@"(?<!\d)\d(?:[ -]?\d){12,18}(?!\d)"), Luhn),
        ("ssn", R(@"(?<![\d-])(?!000|666|9\d\d)\d{3}-(?!00)\d{2}-(?!0000)\d{4}(?![\d-])"), null),
        ("ip_address", R(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\d.])"), null),
        ("phone", R(@"(?<![\w+])(?:\+\d{1,3}[ .-]?)?(?:\(\d{2,4}\)[ .-]?|\d{2,4}[ .-])?\d{3}[ .-]\d{4}(?![\w-])"), null),
        ("secret_field", R(@"(?i)\b(?:password|passwd|pwd|passphrase|secret|token|api[ _-]?key|access[ _-]?key)s?\b\s*(?:[:=]\s*(?<v>\S{3,})|\s(?=\S*\d)(?<v>\S{4,}))"), null),
    ];

    static Regex R(string pattern) => new(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static List<RedactHit> Find(IReadOnlyList<OcrWord> words)
    {
        var hits = new List<RedactHit>();
        foreach (var line in Lines(words))
        {
            var (text, starts) = Join(line);
            foreach (var (category, start, length) in Scan(text))
                hits.Add(new RedactHit(category, text.Substring(start, length), Cover(line, starts, start, start + length, w => w.Text.Length)));
        }
        return hits;
    }

    /// <summary>The category matches in one line of text, as character spans; overlapping later matches are dropped.</summary>
    internal static List<(string Category, int Start, int Length)> Scan(string line)
    {
        var found = new List<(string Category, int Start, int Length)>();
        foreach (var (category, pattern, check) in Rules)
            foreach (Match m in pattern.Matches(line))
            {
                var g = m.Groups["v"].Success ? m.Groups["v"] : m.Groups[0];
                if (check != null && !check(g.Value)) continue;
                if (found.Any(f => g.Index < f.Start + f.Length && f.Start < g.Index + g.Length)) continue;
                found.Add((category, g.Index, g.Length));
            }
        return found;
    }

    /// <summary>Where a value lies among the words: one box per occurrence, matched on letters and digits only, across word gaps on one line.</summary>
    public static List<Rect> Locate(IReadOnlyList<OcrWord> words, string text)
    {
        var boxes = new List<Rect>();
        var want = Plain(text);
        if (want.Length == 0) return boxes;
        foreach (var line in Lines(words))
        {
            var hay = new StringBuilder();
            var starts = new List<int>();
            foreach (var w in line) { starts.Add(hay.Length); hay.Append(Plain(w.Text)); }
            var s = hay.ToString();
            for (int i = s.IndexOf(want, StringComparison.Ordinal); i >= 0; i = s.IndexOf(want, i + want.Length, StringComparison.Ordinal))
                boxes.Add(Cover(line, starts, i, i + want.Length, w => Plain(w.Text).Length));
        }
        return boxes;
    }

    static string Plain(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    static IEnumerable<List<OcrWord>> Lines(IReadOnlyList<OcrWord> words)
        => words.GroupBy(w => w.Line).Select(g => g.OrderBy(w => w.X).ToList());

    static (string Text, List<int> Starts) Join(List<OcrWord> line)
    {
        var sb = new StringBuilder();
        var starts = new List<int>();
        foreach (var w in line)
        {
            if (sb.Length > 0) sb.Append(' ');
            starts.Add(sb.Length);
            sb.Append(w.Text);
        }
        return (sb.ToString(), starts);
    }

    /// <summary>The union of the boxes of the words that the span [from, to) touches.</summary>
    static Rect Cover(List<OcrWord> line, List<int> starts, int from, int to, Func<OcrWord, int> length)
    {
        var box = Rect.Empty;
        for (int i = 0; i < line.Count; i++)
            if (starts[i] < to && from < starts[i] + Math.Max(1, length(line[i])))
                box.Union(line[i].Rect);
        return box;
    }

    /// <summary>The Luhn check of a card number.</summary>
    static bool Luhn(string s)
    {
        var d = s.Where(char.IsDigit).Select(c => c - '0').Reverse().ToArray();
        int sum = 0;
        for (int i = 0; i < d.Length; i++)
            sum += i % 2 == 1 ? (d[i] * 2 > 9 ? d[i] * 2 - 9 : d[i] * 2) : d[i];
        return sum % 10 == 0;
    }

    /// <summary>The mod-97 check of an IBAN.</summary>
    static bool Mod97(string s)
    {
        var t = s.Replace(" ", "");
        t = t[4..] + t[..4];
        int r = 0;
        foreach (var c in t)
        {
            int v = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            r = (v > 9 ? r * 100 + v : r * 10 + v) % 97;
        }
        return r == 1;
    }
}
