using System.Text.Json.Serialization;

namespace Clip.Ai;

/// <summary>A saved capture setup, run from the capture bar, the library or its own hotkey.</summary>
public sealed class CapturePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "My preset";
    /// <summary>Image, Video, Gif, Scrolling, Text, Steps, Camera or TimeLapse.</summary>
    public string Mode { get; set; } = "Image";
    /// <summary>Region, FullScreen, Fixed, Multiple or LastArea.</summary>
    public string Area { get; set; } = "Region";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Delay { get; set; }
    public bool Cursor { get; set; }
    public bool CaptureInfo { get; set; }
    public bool Border { get; set; } = true;
    public bool Shadow { get; set; }
    public bool Rounded { get; set; }
    public bool TornEdge { get; set; }
    /// <summary>Editor, Clipboard, File or Cloud.</summary>
    public string Output { get; set; } = "Editor";
    /// <summary>For File output; null = the default export folder.</summary>
    public string? Folder { get; set; }
    /// <summary>The same value as Folder.</summary>
    [JsonIgnore]
    public string? SaveToFolder { get => Folder; set => Folder = value; }
    public string Format { get; set; } = "png";
    public string? Hotkey { get; set; }
}
