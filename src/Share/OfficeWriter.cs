/*
 * Writes Word, PowerPoint and Excel files from capture blocks, each block a heading, text and an
 * optional picture. Ready turns every block's image into PNG bytes with its pixel size. The
 * writers then build the package parts with the Open XML SDK and fill each part with hand-built
 * XML through Write. AddPicture stores a PNG as an image part of the given owner and returns the
 * relationship id that the picture XML embeds. Fit scales pictures down to the page, slide or
 * column in EMUs. In every format the inner parts are written before the part that refers to them
 * by id.
 */
using System.Security;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Clip.Model;

namespace Clip.Share;

/// <summary>
/// Word, PowerPoint and Excel files made of captures: each block's heading, text and picture. The
/// packages are put together by the Open XML SDK; the part contents are written as plain XML.
/// </summary>
public static class OfficeWriter
{
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    const string Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>English Metric Units per pixel at 96 DPI.</summary>
    const long Emu = 9525;

    /// <summary>
    /// Escapes the XML special characters; null becomes an empty string.
    /// </summary>
    static string X(string? s) => SecurityElement.Escape(s ?? "");

    /// <summary>
    /// Replaces the part's content with the XML declaration followed by the markup, as UTF-8
    /// without a byte order mark.
    /// </summary>
    static void Write(OpenXmlPart part, string xml)
    {
        using var s = part.GetStream(FileMode.Create);
        var b = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        s.Write(b);
    }

    /// <summary>A block ready to write: its picture as PNG bytes, with the size in pixels.</summary>
    internal sealed record Block(string? Heading, string? Text, byte[]? Png = null, int Width = 0, int Height = 0);

    /// <summary>
    /// Images are encoded to PNG once here with their pixel size; blocks without an image keep Png
    /// null.
    /// </summary>
    static List<Block> Ready(IReadOnlyList<DocBlock> blocks) => blocks.Select(b => b.Image is not { } img ? new Block(b.Heading, b.Text)
        : new Block(b.Heading, b.Text, ClipFile.EncodePng(img), img.PixelWidth, img.PixelHeight)).ToList();

    /// <summary>The block's picture as a PNG part of the given owner, with its size in pixels.</summary>
    static (string Id, long W, long H) AddPicture(OpenXmlPartContainer owner, Block b)
    {
        // Only a Word body, a slide or a sheet drawing can own a picture; any other owner throws.
        ImagePart part = owner switch
        {
            MainDocumentPart m => m.AddImagePart(ImagePartType.Png),
            SlidePart s => s.AddImagePart(ImagePartType.Png),
            DrawingsPart d => d.AddImagePart(ImagePartType.Png),
            _ => throw new ArgumentException(null, nameof(owner)),
        };
        using (var s = part.GetStream(FileMode.Create)) s.Write(b.Png);
        // The id returned is the relationship id that r:embed in the picture XML refers to.
        return (((OpenXmlPart)owner).GetIdOfPart(part), b.Width, b.Height);
    }

    /// <summary>Scales w × h (pixels) to fit within maxW × maxH EMUs, never enlarging.</summary>
    static (long W, long H) Fit(long w, long h, long maxW, long maxH)
    {
        // A 1920×1080 picture fitted to 5943600×8229600 EMUs: the width takes 18288000 EMUs, so f
        // = min(1, 0.325, 0.8) = 0.325, giving 5943600 × 3343275. A 100-pixel-wide picture keeps f
        // = 1 and its own size.
        double f = Math.Min(1, Math.Min((double)maxW / (w * Emu), (double)maxH / (h * Emu)));
        return ((long)Math.Round(w * Emu * f), (long)Math.Round(h * Emu * f));
    }

    /// <summary>
    /// ns selects the picture's namespace: "pic" for Word, "p" for a slide (which also needs nvPr),
    /// anything else for the spreadsheet drawing. The a and r prefixes it uses must be declared by
    /// the enclosing XML.
    /// </summary>
    static string PicXml(int id, string rid, long x, long y, long cx, long cy, string ns) =>
        $"<{ns}:pic xmlns:{ns}=\"{(ns == "pic" ? Pic : ns == "p" ? P : "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing")}\">" +
        $"<{ns}:nvPicPr><{ns}:cNvPr id=\"{id}\" name=\"Picture {id}\"/><{ns}:cNvPicPr/>{(ns == "p" ? "<p:nvPr/>" : "")}</{ns}:nvPicPr>" +
        $"<{ns}:blipFill><a:blip r:embed=\"{rid}\"/><a:stretch><a:fillRect/></a:stretch></{ns}:blipFill>" +
        $"<{ns}:spPr><a:xfrm><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></{ns}:spPr></{ns}:pic>";

    // ── Word ──────────────────────────────────────────────────────────────────

    /// <summary>A Word document: the title, the optional subtitle line, then each block's heading, text and picture at page width.</summary>
    public static void Docx(string path, string title, string? subtitle, IReadOnlyList<DocBlock> blocks) => Docx(path, title, subtitle, Ready(blocks));

    internal static void Docx(string path, string title, string? subtitle, List<Block> blocks)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        // Sizes are in half-points: Normal is 11 pt, Title 26 pt, Heading2 14 pt bold. keepNext
        // keeps a heading on the same page as the paragraph that follows it.
        Write(main.AddNewPart<StyleDefinitionsPart>(), $"<w:styles xmlns:w=\"{W}\">" +
            "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:pPr><w:spacing w:after=\"160\"/></w:pPr><w:rPr><w:sz w:val=\"22\"/></w:rPr></w:style>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Title\"><w:name w:val=\"Title\"/><w:basedOn w:val=\"Normal\"/><w:rPr><w:sz w:val=\"52\"/></w:rPr></w:style>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Subtitle\"><w:name w:val=\"Subtitle\"/><w:basedOn w:val=\"Normal\"/><w:rPr><w:color w:val=\"595959\"/></w:rPr></w:style>" +
            "<w:style w:type=\"paragraph\" w:styleId=\"Heading2\"><w:name w:val=\"heading 2\"/><w:basedOn w:val=\"Normal\"/><w:pPr><w:keepNext/><w:spacing w:before=\"240\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"28\"/></w:rPr></w:style>" +
            "</w:styles>");

        // xml:space="preserve" keeps leading and trailing spaces in the run's text.
        static string Para(string? style, string text) =>
            "<w:p>" + (style is null ? "" : $"<w:pPr><w:pStyle w:val=\"{style}\"/></w:pPr>") +
            $"<w:r><w:t xml:space=\"preserve\">{X(text)}</w:t></w:r></w:p>";

        var body = new StringBuilder(Para("Title", title));
        if (!string.IsNullOrWhiteSpace(subtitle)) body.Append(Para("Subtitle", subtitle));
        int n = 0;
        foreach (var b in blocks)
        {
            if (!string.IsNullOrWhiteSpace(b.Heading)) body.Append(Para("Heading2", b.Heading));
            if (!string.IsNullOrWhiteSpace(b.Text))
                foreach (var line in b.Text.Split('\n')) body.Append(Para(null, line.TrimEnd('\r')));
            if (b.Png is null) continue;
            var (rid, w, h) = AddPicture(main, b);
            // 6.5 inches: a letter page less its one-inch margins.
            var (cx, cy) = Fit(w, h, 5943600, 8229600);
            // n counts pictures, giving each drawing a distinct id starting from 1.
            n++;
            body.Append($"<w:p><w:r><w:drawing><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">" +
                $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{n}\" name=\"Picture {n}\"/>" +
                $"<a:graphic xmlns:a=\"{A}\"><a:graphicData uri=\"{Pic}\">{PicXml(n, rid, 0, 0, cx, cy, "pic")}</a:graphicData></a:graphic>" +
                "</wp:inline></w:drawing></w:r></w:p>");
        }
        // A letter page of 12240×15840 twips (8.5×11 inches) with 1440-twip (one-inch) margins,
        // which matches the 6.5-inch picture width.
        Write(main, $"<w:document xmlns:w=\"{W}\" xmlns:r=\"{R}\" xmlns:a=\"{A}\"><w:body>{body}" +
            "<w:sectPr><w:pgSz w:w=\"12240\" w:h=\"15840\"/><w:pgMar w:top=\"1440\" w:right=\"1440\" w:bottom=\"1440\" w:left=\"1440\" w:header=\"720\" w:footer=\"720\" w:gutter=\"0\"/></w:sectPr>" +
            "</w:body></w:document>");
    }

    // ── PowerPoint ────────────────────────────────────────────────────────────

    const long SlideW = 12192000, SlideH = 6858000;

    /// <summary>A 16:9 deck with one slide per block: its heading (or the title) and the picture fitted below.</summary>
    public static void Pptx(string path, string title, IReadOnlyList<DocBlock> blocks) => Pptx(path, title, Ready(blocks));

    internal static void Pptx(string path, string title, List<Block> blocks)
    {
        using var doc = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        // The layout also gets a relationship back to its master. The theme belongs to the master
        // and is shared with the presentation.
        var master = pres.AddNewPart<SlideMasterPart>();
        var layout = master.AddNewPart<SlideLayoutPart>();
        layout.AddPart(master);
        var theme = master.AddNewPart<ThemePart>();
        pres.AddPart(theme);
        Write(theme, Theme);
        // The shared start of a shape tree; each part that uses it closes spTree itself after
        // adding its shapes.
        const string tree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
        Write(layout, $"<p:sldLayout xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\" type=\"titleOnly\">{tree}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
        Write(master, $"<p:sldMaster xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">{tree}</p:spTree></p:cSld>" +
            "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
            $"<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"{master.GetIdOfPart(layout)}\"/></p:sldLayoutIdLst></p:sldMaster>");

        var ids = new StringBuilder();
        // Slide ids start at 256, the lowest value the presentation format accepts, and go up by
        // one per slide.
        uint id = 256;
        foreach (var b in blocks)
        {
            var slide = pres.AddNewPart<SlidePart>();
            slide.AddPart(layout);
            // Every slide has a title box, half an inch in from the left and below the top edge.
            // It holds the block's heading, or the deck title when the heading is blank.
            var shapes = new StringBuilder(
                "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Title\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>" +
                "<p:spPr><a:xfrm><a:off x=\"457200\" y=\"274320\"/><a:ext cx=\"11277600\" cy=\"914400\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
                $"<p:txBody><a:bodyPr anchor=\"ctr\"/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\" sz=\"3200\" b=\"1\"/><a:t>{X(string.IsNullOrWhiteSpace(b.Heading) ? title : b.Heading)}</a:t></a:r></a:p></p:txBody></p:sp>");
            if (b.Png is not null)
            {
                var (rid, w, h) = AddPicture(slide, b);
                // The picture area starts 1.5 inches down and keeps half-inch margins: 11277600 ×
                // 5029200 EMUs. The fitted picture is centred in it.
                long top = 1371600, maxW = SlideW - 2 * 457200, maxH = SlideH - top - 457200;
                var (cx, cy) = Fit(w, h, maxW, maxH);
                shapes.Append(PicXml(3, rid, (SlideW - cx) / 2, top + (maxH - cy) / 2, cx, cy, "p"));
            }
            Write(slide, $"<p:sld xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">{tree}{shapes}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
            ids.Append($"<p:sldId id=\"{id++}\" r:id=\"{pres.GetIdOfPart(slide)}\"/>");
        }
        // The slide list element is left out entirely when there are no blocks, rather than
        // written empty.
        Write(pres, $"<p:presentation xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">" +
            $"<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"{pres.GetIdOfPart(master)}\"/></p:sldMasterIdLst>" +
            (ids.Length > 0 ? $"<p:sldIdLst>{ids}</p:sldIdLst>" : "") +
            $"<p:sldSz cx=\"{SlideW}\" cy=\"{SlideH}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
    }

    /// <summary>The plainest complete theme: PowerPoint refuses a master without one.</summary>
    static string Theme
    {
        get
        {
            // Three identical placeholder-colour fills, the count each fill list in the theme
            // carries.
            static string Fills(string tag) => $"<a:{tag}><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:{tag}>";
            const string line = "<a:ln w=\"9525\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>";
            const string effect = "<a:effectStyle><a:effectLst/></a:effectStyle>";
            string colors = string.Concat(new[] { ("dk1", "000000"), ("lt1", "FFFFFF"), ("dk2", "1F2937"), ("lt2", "F3F4F6"), ("accent1", "2563EB"), ("accent2", "DC2626"),
                ("accent3", "16A34A"), ("accent4", "D97706"), ("accent5", "7C3AED"), ("accent6", "0891B2"), ("hlink", "2563EB"), ("folHlink", "7C3AED") }
                .Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>"));
            const string font = "<a:latin typeface=\"Segoe UI\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            return $"<a:theme xmlns:a=\"{A}\" name=\"Solvivan\"><a:themeElements><a:clrScheme name=\"Solvivan\">{colors}</a:clrScheme>" +
                $"<a:fontScheme name=\"Solvivan\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>" +
                $"<a:fmtScheme name=\"Solvivan\">{Fills("fillStyleLst")}<a:lnStyleLst>{line}{line}{line}</a:lnStyleLst>" +
                $"<a:effectStyleLst>{effect}{effect}{effect}</a:effectStyleLst>{Fills("bgFillStyleLst")}</a:fmtScheme></a:themeElements></a:theme>";
        }
    }

    // ── Excel ─────────────────────────────────────────────────────────────────

    /// <summary>A workbook with one sheet named from the title: each block's heading in a cell and its picture below it.</summary>
    public static void Xlsx(string path, string title, IReadOnlyList<DocBlock> blocks) => Xlsx(path, title, Ready(blocks));

    internal static void Xlsx(string path, string title, List<Block> blocks)
    {
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        var sheet = book.AddNewPart<WorksheetPart>();
        // A sheet name holds at most 31 characters and none of []:*?/\
        string name = new string(title.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        if (name.Length > 31) name = name[..31].Trim();
        // A title made only of banned characters or spaces falls back to "Captures".
        if (name.Length == 0) name = "Captures";

        var rows = new StringBuilder();
        var anchors = new StringBuilder();
        DrawingsPart? drawing = null;
        // row is the next 1-based sheet row; n numbers the pictures, so the first one gets id 2.
        int row = 1, n = 1;
        void Cell(string text) =>
            rows.Append($"<row r=\"{row}\"><c r=\"A{row}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{X(text)}</t></is></c></row>");
        foreach (var b in blocks)
        {
            if (!string.IsNullOrWhiteSpace(b.Heading)) { Cell(b.Heading); row++; }
            if (!string.IsNullOrWhiteSpace(b.Text)) { Cell(b.Text); row++; }
            if (b.Png is null) continue;
            // The drawing part is created only when the first picture appears, and only then is
            // the sheet linked to it.
            drawing ??= sheet.AddNewPart<DrawingsPart>();
            var (rid, w, h) = AddPicture(drawing, b);
            // Pictures are limited to 960 pixels wide; the height limit of 100000 pixels leaves
            // height to follow the width.
            var (cx, cy) = Fit(w, h, 960 * Emu, 100000 * Emu);
            n++;
            // Anchored at the row below the heading; rows are 20 pixels high by default.
            anchors.Append($"<xdr:oneCellAnchor><xdr:from><xdr:col>0</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>{row - 1}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>" +
                $"<xdr:ext cx=\"{cx}\" cy=\"{cy}\"/>{PicXml(n, rid, 0, 0, cx, cy, "xdr")}<xdr:clientData/></xdr:oneCellAnchor>");
            // A picture 300 pixels tall covers 300 / 20 = 15 rows, plus one blank row before the
            // next block.
            row += (int)Math.Ceiling(cy / (20.0 * Emu)) + 1;
        }
        const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        if (drawing is not null)
            Write(drawing, $"<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"{A}\" xmlns:r=\"{R}\">{anchors}</xdr:wsDr>");
        // The drawing reference is written only when a drawing part exists.
        Write(sheet, $"<worksheet xmlns=\"{S}\" xmlns:r=\"{R}\"><sheetData>{rows}</sheetData>" +
            (drawing is null ? "" : $"<drawing r:id=\"{sheet.GetIdOfPart(drawing)}\"/>") + "</worksheet>");
        // The single sheet gets id 1 and the escaped, trimmed name.
        Write(book, $"<workbook xmlns=\"{S}\" xmlns:r=\"{R}\"><sheets><sheet name=\"{X(name)}\" sheetId=\"1\" r:id=\"{book.GetIdOfPart(sheet)}\"/></sheets></workbook>");
    }
}
