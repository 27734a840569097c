namespace Clip.Editor;

/// <summary>The look of what you draw — the editor's active tool settings.</summary>
public sealed class ToolStyle
{
    public string Color { get; set; } = "#E5484D";
    public double Stroke { get; set; } = 4;
    public double FontSize { get; set; } = 22;
    public double Opacity { get; set; } = 1;
    public bool Bold { get; set; } = true;
    public bool Shadow { get; set; } = false;
    public bool Filled { get; set; } = false;
    public string Glyph { get; set; } = "✔";      // checkmark tool
    /// <summary>
    /// Style fields are held as strings matched by the editor; keep new values consistent with what
    /// it reads.
    /// </summary>
    public string StepFormat { get; set; } = "1";
    public string ArrowStyle { get; set; } = "end";
    public string ShapeName { get; set; } = "rounded";
    public string Seam { get; set; } = "torn";
    public Model.RedactStyle Redact { get; set; }   // the Redact tool

    /// <summary>
    /// A shallow copy; all members are strings, numbers, bools or the Redact value, so edits to the
    /// copy leave the source untouched.
    /// </summary>
    public ToolStyle Copy() => (ToolStyle)MemberwiseClone();
}
