namespace Clip.Ai;

/// <summary>What the AI says a capture shows.</summary>
public sealed record Description(string Title, string Caption, List<string> Tags, List<string> Entities);

/// <summary>A text on screen the AI thinks should be hidden before sharing.</summary>
public sealed record SensitiveItem(string Category, string Text, string Reason);

public enum AttachmentKind { Text, Image, Audio }
