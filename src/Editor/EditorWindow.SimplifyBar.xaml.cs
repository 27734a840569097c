using Clip.Capture;
using Clip.Model;
using Clip.Render;
using Clip.Share;
using Clip.Ui;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Clip.Library;
namespace Clip.Editor;

/// Builds an editable simplify annotation that covers the given region, padded slightly on each side.
public partial class EditorWindow : System.Windows.Window
{
    /// <summary>
    /// Returns a new Annotation each call; the caller's rect is passed by value, so Inflate never
    /// changes it.
    /// </summary>
    internal static Clip.Model.Annotation SimplifyBar(System.Windows.Rect r)
    {
        // Grows width by 4 and height by 6: a 100x20 rect at (10,10) becomes 104x26 at (8,7).
        r.Inflate(2, 3);
        return new Clip.Model.Annotation
        {
            Kind = global::Clip.Model.ShapeKind.Simplify, X1 = r.Left, Y1 = r.Top, X2 = r.Right, Y2 = r.Bottom,
            Color = "#B9BBC6", Reason = "simplify",
        };
    }
}
