/*
 * Builds vector icons at runtime from a table of SVG-style path strings keyed by name. Make parses
 * one entry into a stroked Path on a 24-unit canvas and wraps it in a Viewbox, so every icon
 * scales by the same factor of size/24. The stroke colour, and a faint fill for two icons, are
 * bound to the Foreground of the nearest enclosing Control through the SoftFill converter.
 * WithText pairs one of these icons with a label. Several names hold identical path data: search
 * and magnify, download and import, copy and duplicate, star and stamp. Stamp alone gets the
 * tinted fill.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Clip.Ui;

/// <summary>The icons, drawn in-code: path data Lucide publishes, so there is no asset file and no font to miss.</summary>
public static class Icons
{
    // Path data drawn on a 24x24 grid.
    public static readonly Dictionary<string, string> Paths = new()
    {
        ["area"]      = "M4,7 L4,4 L7,4 M10.5,4 L13.5,4 M17,4 L20,4 L20,7 M20,10.5 L20,13.5 M20,17 L20,20 L17,20 M13.5,20 L10.5,20 M7,20 L4,20 L4,17 M4,13.5 L4,10.5",
        ["window"]    = "M3.5,6.5 A2,2 0 0 1 5.5,4.5 L18.5,4.5 A2,2 0 0 1 20.5,6.5 L20.5,17.5 A2,2 0 0 1 18.5,19.5 L5.5,19.5 A2,2 0 0 1 3.5,17.5 Z M3.5,8.5 L20.5,8.5 M6.2,6.5 L6.3,6.5 M8.4,6.5 L8.5,6.5",
        ["screen"]    = "M3.5,5.5 A1.5,1.5 0 0 1 5,4 L19,4 A1.5,1.5 0 0 1 20.5,5.5 L20.5,15 A1.5,1.5 0 0 1 19,16.5 L5,16.5 A1.5,1.5 0 0 1 3.5,15 Z M9,20.5 L15,20.5 M12,16.5 L12,20.5",
        // Recording variants: the capture frame with a dot in it, so the tile reads "record this".
        ["recarea"]   = "M4,7 L4,4 L7,4 M10.5,4 L13.5,4 M17,4 L20,4 L20,7 M20,10.5 L20,13.5 M20,17 L20,20 L17,20 M13.5,20 L10.5,20 M7,20 L4,20 L4,17 M4,13.5 L4,10.5 M12,9 A3,3 0 1 1 11.99,9 Z",
        ["recscreen"] = "M3.5,5.5 A1.5,1.5 0 0 1 5,4 L19,4 A1.5,1.5 0 0 1 20.5,5.5 L20.5,15 A1.5,1.5 0 0 1 19,16.5 L5,16.5 A1.5,1.5 0 0 1 3.5,15 Z M9,20.5 L15,20.5 M12,16.5 L12,20.5 M12,7.6 A2.65,2.65 0 1 1 11.99,7.6 Z",
        ["multi"]     = "M3.5,3.5 L11,3.5 L11,11 L3.5,11 Z M13,13 L20.5,13 L20.5,20.5 L13,20.5 Z",
        ["fixed"]     = "M4.5,8 L19.5,8 L19.5,19 L4.5,19 Z M4.5,4.5 L19.5,4.5 M4.5,3.3 L4.5,5.7 M19.5,3.3 L19.5,5.7",
        ["dots"]      = "M5.5,10.6 A1.4,1.4 0 1 1 5.49,10.6 Z M12,10.6 A1.4,1.4 0 1 1 11.99,10.6 Z M18.5,10.6 A1.4,1.4 0 1 1 18.49,10.6 Z",
        ["grip"]      = "M9,6.8 A1.2,1.2 0 1 1 8.99,6.8 Z M15,6.8 A1.2,1.2 0 1 1 14.99,6.8 Z M9,11.8 A1.2,1.2 0 1 1 8.99,11.8 Z M15,11.8 A1.2,1.2 0 1 1 14.99,11.8 Z M9,16.8 A1.2,1.2 0 1 1 8.99,16.8 Z M15,16.8 A1.2,1.2 0 1 1 14.99,16.8 Z",
        ["close"]     = "M7,7 L17,17 M17,7 L7,17",
        ["sidebar"]   = "M5.5,4.5 L18.5,4.5 A2,2 0 0 1 20.5,6.5 L20.5,17.5 A2,2 0 0 1 18.5,19.5 L5.5,19.5 A2,2 0 0 1 3.5,17.5 L3.5,6.5 A2,2 0 0 1 5.5,4.5 Z M14.5,4.5 L14.5,19.5",
        ["options"]   = "M4,7 L20,7 M4,17 L20,17 M9,4.5 L9,9.5 M15,14.5 L15,19.5",
        ["select"]    = "M6,3 L6,18 L10,14 L13,20.5 L15.5,19.3 L12.6,13 L18,13 Z",
        ["arrow"]     = "M5,19 L18,6 M10,6 L18,6 L18,14",
        ["line"]      = "M5,19 L19,5",
        ["rect"]      = "M4.5,6.5 A2,2 0 0 1 6.5,4.5 L17.5,4.5 A2,2 0 0 1 19.5,6.5 L19.5,17.5 A2,2 0 0 1 17.5,19.5 L6.5,19.5 A2,2 0 0 1 4.5,17.5 Z",
        ["ellipse"]   = "M12,4.5 A7.5,7.5 0 1 1 11.99,4.5 Z",
        ["highlight"] = "M14,4 L20,10 L11,19 L5,19 L5,13 Z M4,21 L20,21",
        ["pen"]       = "M4,20 L4.8,16.2 L15.5,5.5 A2.1,2.1 0 0 1 18.5,8.5 L7.8,19.2 Z M13.5,7.5 L16.5,10.5",
        ["editor"]    = "M11,4.5 L6.5,4.5 A2,2 0 0 0 4.5,6.5 L4.5,17.5 A2,2 0 0 0 6.5,19.5 L17.5,19.5 A2,2 0 0 0 19.5,17.5 L19.5,13 M17.2,3.8 A2.1,2.1 0 0 1 20.2,6.8 L12,15 L8.5,15.5 L9,12 Z",
        ["mic"]       = "M12,3.5 A3,3 0 0 1 15,6.5 L15,11 A3,3 0 0 1 9,11 L9,6.5 A3,3 0 0 1 12,3.5 Z M6,11 A6,6 0 0 0 18,11 M12,17 L12,20.5",
        ["photo"]     = "M4,8.5 A1.5,1.5 0 0 1 5.5,7 L8,7 L9.5,5 L14.5,5 L16,7 L18.5,7 A1.5,1.5 0 0 1 20,8.5 L20,17.5 A1.5,1.5 0 0 1 18.5,19 L5.5,19 A1.5,1.5 0 0 1 4,17.5 Z M12,9.5 A3.25,3.25 0 1 1 11.99,9.5 Z",
        ["record"]    = "M12,4 A8,8 0 1 1 11.99,4 Z M12,9 A3,3 0 1 1 11.99,9 Z M12,10.6 A1.4,1.4 0 1 1 11.99,10.6 Z",
        ["webcam"]    = "M12,3.5 A6,6 0 1 1 11.99,3.5 Z M12,7 A2.5,2.5 0 1 1 11.99,7 Z M8,20.5 L16,20.5 M12,15.5 L12,20.5",
        ["link"]      = "M10,14 A4,4 0 0 0 15.7,14 L18.7,11 A4,4 0 0 0 13,5.3 L12,6.3 M14,10 A4,4 0 0 0 8.3,10 L5.3,13 A4,4 0 0 0 11,18.7 L12,17.7",
        ["download"]  = "M12,4 L12,15 M7.5,10.5 L12,15 L16.5,10.5 M5,19.5 L19,19.5",
        ["notes"]     = "M6.5,3.5 L17.5,3.5 A1.5,1.5 0 0 1 19,5 L19,19 A1.5,1.5 0 0 1 17.5,20.5 L6.5,20.5 A1.5,1.5 0 0 1 5,19 L5,5 A1.5,1.5 0 0 1 6.5,3.5 Z M8.5,8 L15.5,8 M8.5,12 L15.5,12 M8.5,16 L12.5,16",
        ["text"]      = "M5,6 L5,4.5 L19,4.5 L19,6 M12,4.5 L12,19.5 M9,19.5 L15,19.5",
        ["step"]      = "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M10.5,9 L12.5,7.8 L12.5,16.5",
        ["stamp"]     = "M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.5 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z",
        ["magnify"]   = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.3,15.3 L20,20",
        ["spotlight"] = "M12,4 A8,8 0 1 1 11.99,4 Z M12,4 L12,20 A8,8 0 0 1 12,4",
        ["redact"]    = "M4.5,4.5 L19.5,4.5 L19.5,19.5 L4.5,19.5 Z M4.5,9.5 L19.5,9.5 M4.5,14.5 L19.5,14.5 M9.5,4.5 L9.5,19.5 M14.5,4.5 L14.5,19.5",
        ["erase"]     = "M8,20 L20,20 M3.8,14.2 L13,5 A2,2 0 0 1 15.8,5 L19,8.2 A2,2 0 0 1 19,11 L10,20 L7.6,20 L3.8,16.2 A1.4,1.4 0 0 1 3.8,14.2 Z M8.5,9.5 L14.5,15.5",
        ["simplify"]  = "M4,7 L20,7 M4,12 L16,12 M4,17 L12,17",
        ["crop"]      = "M7,3 L7,17 L21,17 M3,7 L17,7 L17,21",
        ["undo"]      = "M9,14 L4,9 L9,4 M4,9 L14,9 A6,6 0 0 1 14,21 L10,21",
        ["redo"]      = "M15,14 L20,9 L15,4 M20,9 L10,9 A6,6 0 0 0 10,21 L14,21",
        ["duplicate"] = "M8,8 L19,8 L19,19 L8,19 Z M5,16 L5,5 L16,5",
        ["front"]     = "M12,20 L12,4 M6,10 L12,4 L18,10",
        ["back"]      = "M12,4 L12,20 M6,14 L12,20 L18,14",
        ["trash"]     = "M4,6.5 L20,6.5 M9,6.5 L9,4 L15,4 L15,6.5 M6,6.5 L7,20 L17,20 L18,6.5 M10,10 L10,16.5 M14,10 L14,16.5",
        ["share"]     = "M12,15 L12,3.5 M7.5,8 L12,3.5 L16.5,8 M8,11 L5,11 L5,20.5 L19,20.5 L19,11 L16,11",
        ["gear"]      = "M12,9 A3,3 0 1 1 11.99,9 Z M12,2.8 L13.4,5 L16,4.3 L16.6,6.9 L19.1,7.6 L18.4,10.2 L20.6,11.6 L19,13.7 L20.3,16 L17.8,17 L17.6,19.7 L15,19.4 L13.6,21.6 L12,19.6 L10.4,21.6 L9,19.4 L6.4,19.7 L6.2,17 L3.7,16 L5,13.7 L3.4,11.6 L5.6,10.2 L4.9,7.6 L7.4,6.9 L8,4.3 L10.6,5 Z",
        ["search"]    = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.3,15.3 L20,20",
        ["capture"]   = "M4,8 L4,5 A1,1 0 0 1 5,4 L8,4 M16,4 L19,4 A1,1 0 0 1 20,5 L20,8 M20,16 L20,19 A1,1 0 0 1 19,20 L16,20 M8,20 L5,20 A1,1 0 0 1 4,19 L4,16 M12,9 L12,15 M9,12 L15,12",
        ["timer"]     = "M12,7.5 A6.5,6.5 0 1 1 11.99,7.5 Z M12,10.5 L12,14 L14.5,15.5 M10,3 L14,3 M12,3 L12,5",
        ["scroll"]    = "M8,3.5 L16,3.5 A1.5,1.5 0 0 1 17.5,5 L17.5,19 A1.5,1.5 0 0 1 16,20.5 L8,20.5 A1.5,1.5 0 0 1 6.5,19 L6.5,5 A1.5,1.5 0 0 1 8,3.5 Z M12,8 L12,16 M9.5,13.5 L12,16 L14.5,13.5",
        ["video"]     = "M3.5,7 A1.5,1.5 0 0 1 5,5.5 L14,5.5 A1.5,1.5 0 0 1 15.5,7 L15.5,17 A1.5,1.5 0 0 1 14,18.5 L5,18.5 A1.5,1.5 0 0 1 3.5,17 Z M15.5,10 L20.5,7 L20.5,17 L15.5,14",
        ["gif"]       = "M4,6 L20,6 L20,18 L4,18 Z M9,10 L7.5,10 L7.5,14 L9,14 L9,12.3 M11.5,10 L11.5,14 M14,14 L14,10 L16.5,10 M14,12 L16,12",
        ["textgrab"]  = "M4,8 L4,5 A1,1 0 0 1 5,4 L8,4 M16,4 L19,4 A1,1 0 0 1 20,5 L20,8 M20,16 L20,19 A1,1 0 0 1 19,20 L16,20 M8,20 L5,20 A1,1 0 0 1 4,19 L4,16 M8.5,9 L15.5,9 M12,9 L12,15.5",
        ["steps"]     = "M5,6 L5,6.1 M9,6 L20,6 M5,12 L5,12.1 M9,12 L20,12 M5,18 L5,18.1 M9,18 L20,18",
        ["sparkle"]   = "M12,3 L13.6,9.4 L20,11 L13.6,12.6 L12,19 L10.4,12.6 L4,11 L10.4,9.4 Z M19,3.5 L19.6,5.4 L21.5,6 L19.6,6.6 L19,8.5 L18.4,6.6 L16.5,6 L18.4,5.4 Z",
        ["shield"]    = "M12,3 L19.5,6 L19.5,11.5 C19.5,16 16.3,19.4 12,21 C7.7,19.4 4.5,16 4.5,11.5 L4.5,6 Z M9,12 L11.2,14.2 L15.5,9.8",
        ["grid"]      = "M4.5,4.5 L10.5,4.5 L10.5,10.5 L4.5,10.5 Z M13.5,4.5 L19.5,4.5 L19.5,10.5 L13.5,10.5 Z M4.5,13.5 L10.5,13.5 L10.5,19.5 L4.5,19.5 Z M13.5,13.5 L19.5,13.5 L19.5,19.5 L13.5,19.5 Z",
        ["image"]     = "M4.5,6 A1.5,1.5 0 0 1 6,4.5 L18,4.5 A1.5,1.5 0 0 1 19.5,6 L19.5,18 A1.5,1.5 0 0 1 18,19.5 L6,19.5 A1.5,1.5 0 0 1 4.5,18 Z M4.5,16 L9,11.5 L13,15.5 L15.5,13 L19.5,17 M14.5,8.5 A1,1 0 1 1 14.49,8.5 Z",
        ["clock"]     = "M12,4 A8,8 0 1 1 11.99,4 Z M12,8 L12,12 L15,14",
        ["app"]       = "M5,5 L19,5 L19,19 L5,19 Z M5,9 L19,9 M8,7 L8.1,7",
        ["folder"]    = "M3.5,7 A1.5,1.5 0 0 1 5,5.5 L9.5,5.5 L11.5,7.5 L19,7.5 A1.5,1.5 0 0 1 20.5,9 L20.5,17.5 A1.5,1.5 0 0 1 19,19 L5,19 A1.5,1.5 0 0 1 3.5,17.5 Z",
        ["import"]    = "M12,4 L12,15 M7.5,10.5 L12,15 L16.5,10.5 M5,19.5 L19,19.5",
        ["bug"]       = "M9,7.5 A3,3 0 0 1 15,7.5 M8,10 L16,10 L16,15 A4,4 0 0 1 8,15 Z M12,10 L12,19 M4,13 L8,13 M16,13 L20,13 M5,8 L8,10 M19,8 L16,10 M5,19 L8,16.5 M19,19 L16,16.5",
        ["history"]   = "M4,12 A8,8 0 1 0 6.3,6.3 M4,4.5 L4,8.5 L8,8.5 M12,8 L12,12 L14.8,13.8",
        ["refresh"]   = "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M18,3.5 L18,7.5 L14,7.5",
        ["chevron"]   = "M9,6 L15,12 L9,18",
        ["copy"]      = "M8,8 L19,8 L19,19 L8,19 Z M5,16 L5,5 L16,5",
        // Four-way arrows: the move tool.
        ["move"]      = "M12,3 L12,21 M3,12 L21,12 M9.5,5.5 L12,3 L14.5,5.5 M9.5,18.5 L12,21 L14.5,18.5 M5.5,9.5 L3,12 L5.5,14.5 M18.5,9.5 L21,12 L18.5,14.5",
        ["replace"]   = "M4,6 L4,4.5 L13,4.5 L13,6 M8.5,4.5 L8.5,15 M6.5,15 L10.5,15 M13,19.5 L13.6,17 L19.5,11.1 A1.4,1.4 0 0 1 21.5,13.1 L15.6,19 Z",
        ["star"]      = "M12,3.5 L14.6,9 L20.5,9.6 L16,13.6 L17.3,19.5 L12,16.5 L6.7,19.5 L8,13.6 L3.5,9.6 L9.4,9 Z",
        ["pin"]       = "M9,3.5 L15,3.5 M10,3.5 L10,9 L6.5,13 L17.5,13 L14,9 L14,3.5 M12,13 L12,20.5",
        ["camera"]    = "M3.5,7.5 L15,7.5 L15,16.5 L3.5,16.5 Z M15,10.5 L20.5,7.5 L20.5,16.5 L15,13.5",
        ["draw"]      = "M4,20 L4.8,16.2 L15.5,5.5 A2.1,2.1 0 0 1 18.5,8.5 L7.8,19.2 Z M3,21.5 L21,21.5",
        ["present"]   = "M3.5,4.5 L20.5,4.5 L20.5,16.5 L3.5,16.5 Z M10,8 L15,10.5 L10,13 Z M12,16.5 L12,20 M8.5,20 L15.5,20",
        ["template"]  = "M4.5,4.5 L19.5,4.5 L19.5,19.5 L4.5,19.5 Z M4.5,9 L19.5,9 M11,9 L11,19.5",
        ["eyedropper"] = "M14.5,4.5 A2.5,2.5 0 0 1 19.5,9.5 L17,12 L12,7 Z M13.5,10.5 L6,18 L4.5,19.5 M12.5,6.5 L17.5,11.5 M6,18 L5,16.5",
        // Speech-balloon with a tail lower-left — the callout annotation.
        ["callout"]   = "M4.5,5.5 A2,2 0 0 1 6.5,3.5 L17.5,3.5 A2,2 0 0 1 19.5,5.5 L19.5,13.5 A2,2 0 0 1 17.5,15.5 L11,15.5 L6.5,20 L7.5,15.5 L6.5,15.5 A2,2 0 0 1 4.5,13.5 Z",
        // Triangle — the polygon tool.
        ["shape"]     = "M12,3.5 L20.5,18.5 L3.5,18.5 Z",
        // Scissors — cutting a region out of an image.
        ["cutout"]    = "M6,4 A2.5,2.5 0 1 1 5.99,4 Z M6,15 A2.5,2.5 0 1 1 5.99,15 Z M8,8.2 L20,15.5 M8,15.8 L20,8.5",
        // Landscape sketch: frame, mountain path, sun.
        ["imageedit"] = "M4.5,5.5 L19.5,5.5 L19.5,18.5 L4.5,18.5 Z M4.5,15 L9,10.5 L13,14.5 L15.5,12 L19.5,16 M15,9 A1.3,1.3 0 1 1 14.99,9 Z",
        // A cloud, drawn on the 24 grid with the round cap/join the rest of the icons use.
        ["cloud"]     = "M7,18.5 A4.5,4.5 0 0 1 6.5,9.6 A6,6 0 0 1 18,9.5 A4.5,4.5 0 0 1 17.5,18.5 Z",
    };

    /// <summary>
    /// A name missing from Paths makes the dictionary indexer throw KeyNotFoundException. Each call
    /// parses the string into a new Geometry. Stroke is in grid units and shrinks with the Viewbox:
    /// at the defaults, 1.6 * 18/24 = 1.2 device-independent pixels. The Foreground binding looks
    /// for the first Control ancestor, so an icon placed outside any Control gets no stroke brush
    /// and draws nothing.
    /// </summary>
    public static FrameworkElement Make(string name, double size = 18, double stroke = 1.6)
    {
        // The path is drawn on a 24-unit grid and placed in a 24-unit canvas, so the Viewbox can scale it to
        // any size. SnapsToDevicePixels off so a thin line does not snap to a full pixel and smear.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(Paths[name]),
            StrokeThickness = stroke,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.None,
            SnapsToDevicePixels = false,
        };
        // Bound to the control's Foreground rather than DynamicResource: it has to move with the theme toggle.
        path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
            new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        // The select cursor and the stamp read better with a soft tint inside their outline.
        if (name is "select" or "stamp")
            path.SetBinding(System.Windows.Shapes.Shape.FillProperty,
                new Binding("Foreground")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1), Converter = new SoftFill() });

        // The fixed 24x24 Canvas, together with Stretch.None on the path, makes the Viewbox scale
        // the whole grid rather than each path's own bounds. A small shape like close therefore
        // keeps its margin instead of being blown up to fill the box.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
        };
    }

    /// <summary>A sized icon with a label to its right; for the buttons that should say what they do.</summary>
    public static FrameworkElement WithText(string icon, string text, double size = 16)
    {
        // A horizontal StackPanel places the icon first and the text to its right.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The stroke is fixed at 1.6 grid units. At the default size 16, that renders at about
        // 1.07 units.
        panel.Children.Add(Make(icon, size, 1.6));
        // The 8-unit left margin is the gap between icon and label. Centring keeps the text level
        // with the icon when the row is taller than the text.
        panel.Children.Add(new TextBlock
        {
            Text = text, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The icon's colour still comes from the Control that hosts this panel, such as the button
        // it sits in, so the icon and label follow the same Foreground.
        return panel;
    }

    /// <summary>Turns the foreground brush into a faint fill of the same colour.</summary>
    private sealed class SoftFill : IValueConverter
    {
        /// <summary>
        /// Keeps the brush's red, green and blue but sets alpha to 40 of 255, about 16% opacity,
        /// and ignores the source alpha. Any value that is not a SolidColorBrush, such as a
        /// gradient or null, gives a transparent fill. A new brush is created on each conversion,
        /// so a theme change that replaces Foreground yields a fresh tint.
        /// </summary>
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) =>
            v is SolidColorBrush b ? new SolidColorBrush(Color.FromArgb(40, b.Color.R, b.Color.G, b.Color.B)) : Brushes.Transparent;
        /// <summary>
        /// Only the one-way Fill binding in Make uses this converter, so converting back is never
        /// needed.
        /// </summary>
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }
}
