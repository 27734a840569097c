using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Clip.Model;
using OcrWord = Clip.Model.OcrWord;

namespace Clip.Vision;

/// <summary>
/// On-device "understanding": Windows' built-in OCR and face detector.
/// Nothing here touches the network or an AI API - the point is the user's
/// most sensitive pixels are inspected locally. Structured recognizers
/// (contacts, URLs, money...) sit on top of this data, but the capabilities
/// themselves are OS-provided.
/// </summary>
public static class LocalVision
{
    /// <summary>
    /// False when no OCR recognizer language is installed; OcrAsync would then throw.
    /// </summary>
    public static bool OcrAvailable => OcrEngine.AvailableRecognizerLanguages.Count > 0;

    /// <summary>Word-level OCR with boxes in image pixel coordinates.</summary>
    public static async Task<(string Text, List<OcrWord> Words)> OcrAsync(BitmapSource image,
        double? atScale = null)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("No Windows OCR language installed (Settings > Time & language > Language).");
        // Keeps the image inside the engine's size limit and returns the scale so boxes can be
        // mapped back.
        var (bmp, scale) = await ToSoftwareBitmapAsync(image, OcrEngine.MaxImageDimension, atScale);
        var result = await engine.RecognizeAsync(bmp);
        var words = new List<OcrWord>();
        // Line counts recognized OCR lines, so words on the same line share an index.
        int line = 0;
        foreach (var l in result.Lines)
        {
            foreach (var w in l.Words)
            {
                var r = w.BoundingRect;
                words.Add(new OcrWord
                {
                    Text = w.Text,
                    X = r.X / scale, Y = r.Y / scale, W = r.Width / scale, H = r.Height / scale,
                    Line = line,
                });
            }
            line++;
        }
        // The text joins lines with newlines, so it has one line per Line index in the words.
        return (string.Join("\n", result.Lines.Select(l => l.Text)), words);
    }

    /// <summary>Detected face boxes in image pixel coordinates.</summary>
    public static async Task<List<Rect>> FindFacesAsync(BitmapSource image)
    {
        // An unsupported detector gives an empty list rather than an error.
        if (!FaceDetector.IsSupported) return new List<Rect>();
        var det = await FaceDetector.CreateAsync();
        // Faces use a fixed 2560px cap instead of the OCR limit.
        var (bmp, scale) = await ToSoftwareBitmapAsync(image, 2560);
        // The detector is fed a Gray8 bitmap converted from the Bgra8 decode.
        var converted = SoftwareBitmap.Convert(bmp, BitmapPixelFormat.Gray8);
        using (converted)
        {
            var faces = await det.DetectFacesAsync(converted);
            return faces.Select(f => new Rect(f.FaceBox.X / scale, f.FaceBox.Y / scale,
                f.FaceBox.Width / scale, f.FaceBox.Height / scale)).ToList();
        }
    }

    /// <summary>
    /// Rescale as needed and produce the decoders' input. Images beyond maxDim
    /// shrink to fit and images whose longest side is under 1200px upscale 2x.
    /// Returns the applied scale so box coordinates convert back.
    /// </summary>
    /// <param name="atScale">
    /// When set, decode at EXACTLY this scale (clamped to <paramref name="maxDim"/>),
    /// bypassing the adaptive 2x upscale.
    /// </param>
    private static async Task<(SoftwareBitmap Bitmap, double Scale)> ToSoftwareBitmapAsync(
        BitmapSource src, uint maxDim, double? atScale = null)
    {
        double scale = 1;
        int longest = Math.Max(src.PixelWidth, src.PixelHeight);
        if (atScale is double fixedScale)
            scale = Math.Min(fixedScale, (double)maxDim / longest);     // exact reuse; cap still applies
        else if (longest > maxDim) scale = (double)maxDim / longest;    // shrink to fit the cap
        else if (longest < 1200) scale = 2;                              // adaptive: upscale small text
        // Round-tripping through PNG turns the WPF bitmap into a stream the Windows decoder
        // accepts.
        var png = ClipFile.EncodePng(scale == 1 ? src
            : new TransformedBitmap(src, new ScaleTransform(scale, scale)));
        using var ms = new MemoryStream(png);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
        var bmp = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        return (bmp, scale);
    }
}
