namespace Clip.Editor;

/// <summary>The editor's tools, in the order of the tool groups. Stored and compared by name
/// (the tool buttons' Tags, the group lists and FavoriteStyle.Tool).</summary>
public enum Tool
{
    Select, Move,
    Arrow, Line, Pen, Highlight,
    Rect, Ellipse, Callout, Shape,
    Text, Step, Stamp, Replace,
    Redact, Simplify, Fill,
    Magnify, Spotlight,
    Crop, CutOut,
}
