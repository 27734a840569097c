using System.Text.Json;

namespace Clip.Video;

/// <summary>Structured meeting notes: decisions, action items with
///  owners and dates, and a follow-up.</summary>
public sealed record MeetingNotes(
    string Title, string Summary, List<string> Decisions,
    List<MeetingAction> Actions, string FollowUp, bool ByAi);

/// <summary>
/// Who, What and When are free text; When is kept as written, not parsed as a date.
/// </summary>
public sealed record MeetingAction(string Who, string What, string When);
