using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Clip.Shell;

/// <summary>Explorer's picture of a .clip: the thumb.png that ClipFile.Save writes, scaled to the asked size.</summary>
[ComVisible(true), Guid("6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11") /* ShellIntegration.ThumbClsid */, ClassInterface(ClassInterfaceType.None)]
public sealed class ClipThumbnailProvider : IInitializeWithStream, IThumbnailProvider
{
    ZipArchive? _clip;

    public void Initialize(IStream stream, uint mode) => _clip = ClipStream.Read(stream);

    public void GetThumbnail(uint cx, out nint hbitmap, out int alpha)
    {
        // GDI+ needs a seekable stream, so the entry is copied out first.
        var png = new MemoryStream();
        using (var s = _clip!.GetEntry("thumb.png")!.Open())
            s.CopyTo(png);
        using var thumb = new Bitmap(png);
        // The longer side becomes cx; a thumb smaller than that is not enlarged.
        var scale = Math.Min(1.0, (double)cx / Math.Max(thumb.Width, thumb.Height));
        using var sized = new Bitmap(thumb, Math.Max(1, (int)(thumb.Width * scale)), Math.Max(1, (int)(thumb.Height * scale)));
        hbitmap = sized.GetHbitmap(Color.Transparent);
        alpha = 2; // WTSAT_ARGB
    }
}
