using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Vision;

/// <summary>
/// Paint redaction. Text that matches a problem pattern gets its words'
/// boxes blacked out - and the pixels underneath are then unrecoverable,
/// unlike blur.
/// </summary>
public static class Privacy
{
    /// <summary>
    /// Find matches via OCR and return the image with those regions covered,
    /// plus the hits that were hidden. The original image is untouched.
    /// </summary>
    public static async Task<(BitmapSource Image, List<RedactHit> Hits)> HideAsync(BitmapSource image)
    {
        // Without OCR the same image and no hits come back, which callers can't tell apart from
        // nothing found.
        if (!LocalVision.OcrAvailable) return (image, new List<RedactHit>());

        // Two OCR passes, at the adaptive scale and at a fixed 1.5x, so a
        // match missed at one scale can still be found at the other.
        var hits = new List<RedactHit>();
        var boxes = new List<Rect>();
        foreach (double? scale in new double?[] { null, 1.5 })
        {
            var (_, words) = await LocalVision.OcrAsync(image, scale);
            foreach (var hit in SmartRedact.Find(words))
            {
                boxes.Add(hit.Box);
                // A second pass must not duplicate a span the first one found.
                if (hits.Any(existing => existing.Box.IntersectsWith(hit.Box))) continue;
                hits.Add(hit);
            }
        }
        // With no hits the input instance itself is returned, not a copy.
        return hits.Count == 0 ? (image, hits) : (Cover(image, boxes), hits);
    }

    public static BitmapSource Cover(BitmapSource image, IEnumerable<Rect> boxes)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Drawn at pixel size into a 96-DPI target so box coordinates, which are in image
            // pixels, line up one-to-one.
            dc.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            var brush = new SolidColorBrush(Color.FromRgb(28, 28, 30));
            foreach (var r in boxes)
            {
                var box = r;
                // Grows each box by 3px horizontally and 2px vertically per side so glyph edges
                // past the OCR box are covered too.
                box.Inflate(3, 2);
                dc.DrawRoundedRectangle(brush, null, box, 3, 3);
            }
        }
        var rtb = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Frozen so the result can cross threads and be reused without copying.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>"email, phone" -> "1 email address, 2 phone numbers".</summary>
    public static string Describe(IEnumerable<RedactHit> hits) =>
        string.Join(", ", hits.GroupBy(h => h.Category).Select(
            g => $"{g.Count()} {Name(g.Key, g.Count())}"));

    /// <summary>
    /// Unknown categories fall back to the raw name with underscores as spaces, and stay
    /// unpluralized.
    /// </summary>
    private static string Name(string category, int n) => category switch
    {
        "email" => n == 1 ? "email address" : "email addresses",
        "credit_card" => n == 1 ? "card number" : "card numbers",
        "phone" => n == 1 ? "phone number" : "phone numbers",
        "ip_address" => n == 1 ? "IP address" : "IP addresses",
        "slack_token" or "private_key" or "api_key" or "aws_key" or "github_token"
            or "secret_field" or "jwt" => n == 1 ? "key or password" : "keys or passwords",
        "iban" => n == 1 ? "bank account number" : "bank account numbers",
        "ssn" => n == 1 ? "social security number" : "social security numbers",
        _ => category.Replace('_', ' '),
    };
}
