using Clip.Model;

namespace Clip.Ai;

/// <summary>A saved editor tool style (mirrors Editor/ToolStyle).</summary>
public sealed class FavoriteStyle
{
    public string Tool { get; set; } = "";
    public string Color { get; set; } = "#FF0000";
    public double Stroke { get; set; }
    public double FontSize { get; set; }
    public double Opacity { get; set; } = 1;
    public bool Bold { get; set; }
    public bool Shadow { get; set; }
    public RedactStyle Redact { get; set; }
    public string Glyph { get; set; } = "";
    public string StepFormat { get; set; } = "1";
}
