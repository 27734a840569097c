using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Clip.Shell;

// The Windows interfaces the two handlers answer; Explorer and the search indexer call them.

[ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithStream
{
    void Initialize(IStream stream, uint mode);
}

[ComImport, Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out nint hbitmap, out int alpha);
}

[ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPropertyStore
{
    void GetCount(out uint count);
    void GetAt(uint index, out PropertyKey key);
    void GetValue(ref PropertyKey key, out PropVariant value);
    [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
    [PreserveSig] int Commit();
}

public record struct PropertyKey(Guid Format, uint Id);

[StructLayout(LayoutKind.Sequential)]
public struct PropVariant
{
    public ushort Type;
    ushort _r1, _r2, _r3;
    public nint Pointer;
    nint _rest;
}

static class ClipStream
{
    /// <summary>The .clip (a zip, see ClipFile.Save) that Windows hands over as a stream, read whole.</summary>
    public static unsafe ZipArchive Read(IStream stream)
    {
        var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        do
        {
            stream.Read(buf, buf.Length, (nint)(&n));
            ms.Write(buf, 0, n);
        } while (n > 0);
        ms.Position = 0;
        return new ZipArchive(ms);
    }
}
