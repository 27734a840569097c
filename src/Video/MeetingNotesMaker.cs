using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Clip.Ai;

namespace Clip.Video;

/// <summary>
/// Meeting notes from the two sides of a call: your microphone ("You") and what the PC played ("Them").
/// Written by the AI when one is set up, else by plain rules; saved beside the recording.
/// </summary>
public static class MeetingNotesMaker
{
    /// <summary>Both sides as one transcript, in time order. A line of yours that is the microphone
    /// hearing the other side at the same time (same words) is dropped.</summary>
    public static List<TranscriptSegment> Merge(List<TranscriptSegment> you, List<TranscriptSegment> them)
    {
        var kept = you.Where(y => !them.Any(t => t.Start < y.End && y.Start < t.End && Words(t.Text) == Words(y.Text)));
        return kept.Select(s => s with { Text = "You: " + s.Text })
            .Concat(them.Select(s => s with { Text = "Them: " + s.Text }))
            .OrderBy(s => s.Start).ToList();
    }

    static string Words(string s) => string.Join(" ", Regex.Split(s.ToLowerInvariant(), @"[^\p{L}\p{N}']+").Where(w => w.Length > 0));

    static readonly Regex Promise = new(@"\b(?:I'll|I will|I'm going to|I am going to|I can|let me)\s+(?<what>.+)", RegexOptions.IgnoreCase);
    static readonly Regex Request = new(@"\b(?:can you|could you|would you|will you|please)\s+(?<what>.+)", RegexOptions.IgnoreCase);
    static readonly Regex Together = new(@"\b(?:we'll|we will|we need to|we should|let's)\s+(?<what>.+)", RegexOptions.IgnoreCase);
    static readonly Regex Decided = new(@"\b(?:we decided|we agreed|agreed|decision is|let's go with|we'll go with)\b", RegexOptions.IgnoreCase);
    static readonly Regex When = new(@"\b(?:(?:by|on|before|until|next)\s+(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday|tomorrow|tonight|the end of (?:the )?(?:day|week|month)|end of (?:the )?(?:day|week|month)|next week|week|month|\d{1,2}(?:st|nd|rd|th)?(?: of \w+)?)|tomorrow|today|tonight|next week)\b", RegexOptions.IgnoreCase);

    /// <summary>Notes by plain rules: promises ("I'll…") go to the speaker, requests ("can you…") to the other side.</summary>
    public static MeetingNotes Offline(List<TranscriptSegment> merged, DateTime when)
    {
        var actions = new List<MeetingAction>();
        var decisions = new List<string>();
        foreach (var s in merged)
        {
            var colon = s.Text.IndexOf(": ", StringComparison.Ordinal);
            var speaker = colon > 0 ? s.Text[..colon] : "You";
            var other = speaker == "You" ? "Them" : "You";
            var line = colon > 0 ? s.Text[(colon + 2)..] : s.Text;
            if (Decided.IsMatch(line)) decisions.Add(line.Trim());
            var (who, m) = Promise.Match(line) is { Success: true } p ? (speaker, p)
                : Request.Match(line) is { Success: true } r ? (other, r)
                : Together.Match(line) is { Success: true } t ? ("Everyone", t) : (null, null);
            if (who == null) continue;
            var what = m!.Groups["what"].Value;
            var date = When.Match(what);
            if (date.Success) what = what.Remove(date.Index, date.Length);
            what = Regex.Replace(Regex.Replace(what, @"^\s*also\s+", "", RegexOptions.IgnoreCase), @"\s+", " ").Trim(' ', '.', '?', '!', ',');
            if (what.Length > 0) actions.Add(new MeetingAction(who, what, date.Success ? date.Value : ""));
        }
        var title = "Meeting on " + when.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture);
        var summary = merged.Count == 0 ? "Nothing was said."
            : $"{merged.Count} lines over {(merged[^1].End - merged[0].Start).TotalMinutes:0} min; {actions.Count} action item(s), {decisions.Count} decision(s).";
        var follow = actions.Count == 0 ? "" : "Thanks for the meeting. Next steps:\n" + string.Join("\n", actions.Select(a => $"- {a.Who}: {a.What}" + (a.When.Length > 0 ? $" ({a.When})" : "")));
        return new MeetingNotes(title, summary, decisions, actions, follow, false);
    }

    const string AskSystem = "You write meeting notes from a transcript where each line starts with \"You:\" or \"Them:\". " +
        "Return {\"title\": short title, \"summary\": 2-4 sentences, \"decisions\": [strings], " +
        "\"actions\": [{\"who\": \"You\"|\"Them\"|a name, \"what\": the task, \"when\": the deadline as said or \"\"}], \"followUp\": a short follow-up message}. " +
        "Only what was said; never invent owners or dates.";

    /// <summary>Notes by the AI when it is set up (else by rules), saved beside the recording.</summary>
    public static async Task<MeetingNotes> MakeAsync(string recordingPath, List<TranscriptSegment> merged, IAiService? ai, CancellationToken ct = default)
    {
        var notes = Offline(merged, File.Exists(recordingPath) ? File.GetCreationTime(recordingPath) : DateTime.Now);
        if (ai is { Configured: true } && merged.Count > 0)
            try
            {
                using var j = AiJson.Extract(await ai.AskAsync(AskSystem + " Answer with one JSON object and nothing else.", Transcriber.ToTimestamped(merged), ct: ct));
                if (j != null)
                {
                    var byAi = FromJson(j.RootElement, true);
                    // The AI's notes, under the rules' title and summary when it gave none.
                    notes = byAi with { Title = byAi.Title is { Length: > 0 } t ? t : notes.Title, Summary = byAi.Summary is { Length: > 0 } s ? s : notes.Summary };
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        Save(recordingPath, notes, merged);
        return notes;
    }

    static MeetingNotes FromJson(JsonElement r, bool byAi)
    {
        string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        IEnumerable<JsonElement> A(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
        return new MeetingNotes(S(r, "title"), S(r, "summary"),
            A("decisions").Where(d => d.ValueKind == JsonValueKind.String).Select(d => d.GetString()!).ToList(),
            A("actions").Select(a => new MeetingAction(S(a, "who"), S(a, "what"), S(a, "when"))).Where(a => a.What.Length > 0).ToList(),
            S(r, "followUp"), byAi);
    }

    static string JsonPath(string recordingPath) => Path.ChangeExtension(recordingPath, ".notes.json");

    public static string MarkdownPath(string recordingPath) => Path.ChangeExtension(recordingPath, ".notes.md");

    public static MeetingNotes? Load(string recordingPath)
    {
        try { return JsonSerializer.Deserialize<MeetingNotes>(File.ReadAllText(JsonPath(recordingPath))); }
        catch { return null; }
    }

    static void Save(string recordingPath, MeetingNotes n, List<TranscriptSegment> merged)
    {
        File.WriteAllText(JsonPath(recordingPath), JsonSerializer.Serialize(n));
        var md = new StringBuilder($"# {n.Title}\n\n{n.Summary}\n");
        if (n.Decisions.Count > 0) md.Append("\n## Decisions\n").AppendJoin("", n.Decisions.Select(d => $"- {d}\n"));
        if (n.Actions.Count > 0) md.Append("\n## Action items\n").AppendJoin("", n.Actions.Select(a => $"- [ ] **{a.Who}**: {a.What}" + (a.When.Length > 0 ? $" ({a.When})" : "") + "\n"));
        if (n.FollowUp.Length > 0) md.Append($"\n## Follow-up\n{n.FollowUp}\n");
        md.Append("\n## Transcript\n").Append(Transcriber.ToTimestamped(merged)).Append('\n');
        File.WriteAllText(MarkdownPath(recordingPath), md.ToString());
    }
}
