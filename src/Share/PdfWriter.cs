namespace Clip.Share;

/// <summary>
/// Minimal PDF writer: each image becomes a full page. We embed the JPEG bytes directly with
/// DCTDecode so a big scan isn't ballooned; transparency is flattened to white first.
/// Hand-rolled rather than pulling a PDF library — these files only ever carry images.
/// </summary>
public static class PdfWriter
{
    public static byte[] SingleImage(System.Windows.Media.Imaging.BitmapSource img) => Images(new[] { img });

    public static byte[] Images(IReadOnlyList<System.Windows.Media.Imaging.BitmapSource> images)
    {
        var ms = new System.IO.MemoryStream();
        var offsets = new List<long>();
        void W(string s) { var b = System.Text.Encoding.ASCII.GetBytes(s); ms.Write(b); }
        void Obj(int n) { offsets.Add(ms.Position); W($"{n} 0 obj\n"); }

        W("%PDF-1.4\n");
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

        // 1 catalog, 2 pages tree; per image: page, content stream, image XObject.
        int count = images.Count;
        Obj(1); W("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Obj(2);
        W($"<< /Type /Pages /Count {count} /Kids [{string.Join(" ", Enumerable.Range(0, count).Select(i => $"{3 + i * 3} 0 R"))}] >>\nendobj\n");

        for (int i = 0; i < count; i++)
        {
            var src = ShareService.Opaque(images[i]);
            var jpeg = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
            jpeg.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            var jpegData = new System.IO.MemoryStream();
            jpeg.Save(jpegData);

            int w = src.PixelWidth, h = src.PixelHeight;
            double pw = w * 0.75, ph = h * 0.75;   // 96dpi px → 72dpi pt, so the page matches the shot
            int pageObj = 3 + i * 3, streamObj = pageObj + 1, imgObj = pageObj + 2;

            Obj(pageObj);
            W(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pw:0.##} {ph:0.##}] /Resources << /XObject << /Im{i} {imgObj} 0 R >> >> /Contents {streamObj} 0 R >>\nendobj\n"));
            string content = FormattableString.Invariant($"q {pw:0.##} 0 0 {ph:0.##} 0 0 cm /Im{i} Do Q");
            Obj(streamObj); W($"<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");

            Obj(imgObj);
            W($"<< /Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpegData.Length} >>\nstream\n");
            jpegData.Position = 0; jpegData.CopyTo(ms);
            W("\nendstream\nendobj\n");
        }

        long xref = ms.Position;
        W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W($"{o:0000000000} 00000 n \n");
        W($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }
}
