// STAND-IN for the Vortice.MediaFoundation package, which the package registry does not serve.
// Only the members this program calls (the source reader side used by Clip.Video.AutoZoom), as thin
// calls straight into Windows Media Foundation (mfplat.dll, mfreadwrite.dll) through the COM vtables.
// It compiles anywhere and runs only on Windows. Names follow the callers (e.g. SourceReaderFlag.Endofstream).
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

public static unsafe class MediaFactory
{
    const int Version = 0x00020070;   // MF_VERSION

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")] static extern int Startup(int version, int flags);
    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")] static extern int Shutdown();
    [DllImport("mfplat.dll", EntryPoint = "MFCreateAttributes")] static extern int CreateAttributes(out nint attributes, int size);
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")] static extern int CreateMediaType(out nint type);
    [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", CharSet = CharSet.Unicode)]
    static extern int CreateSourceReaderFromURL(string url, nint attributes, out nint reader);

    public static void MFStartup() => Marshal.ThrowExceptionForHR(Startup(Version, 0));
    public static void MFShutdown() => Marshal.ThrowExceptionForHR(Shutdown());

    public static IMFAttributes MFCreateAttributes(int initialSize)
    { Marshal.ThrowExceptionForHR(CreateAttributes(out var p, initialSize)); return new IMFAttributes(p); }

    public static IMFMediaType MFCreateMediaType()
    { Marshal.ThrowExceptionForHR(CreateMediaType(out var p)); return new IMFMediaType(p); }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
    { Marshal.ThrowExceptionForHR(CreateSourceReaderFromURL(url, attributes?.NativePointer ?? 0, out var p)); return new IMFSourceReader(p); }
}

/// <summary>An owned COM pointer; Dispose releases it.</summary>
public unsafe class MFObject(nint pointer) : IDisposable
{
    public nint NativePointer { get; private set; } = pointer;
    /// <summary>The vtable entry at the given slot.</summary>
    protected void* Slot(int i) => (*(void***)NativePointer)[i];
    protected static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);
    public void Dispose()
    {
        if (NativePointer != 0) Marshal.Release(NativePointer);
        NativePointer = 0;
        GC.SuppressFinalize(this);
    }
}

public unsafe class IMFAttributes(nint pointer) : MFObject(pointer)
{
    public uint GetUInt32(Guid key)
    { uint v; Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Slot(7))(NativePointer, &key, &v)); return v; }
    public ulong GetUInt64(Guid key)
    { ulong v; Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Slot(8))(NativePointer, &key, &v)); return v; }
    public void Set(Guid key, uint value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(21))(NativePointer, &key, value));
    public void Set(Guid key, Guid value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(24))(NativePointer, &key, &value));
}

public sealed class IMFMediaType(nint pointer) : IMFAttributes(pointer);

public sealed unsafe class IMFSample(nint pointer) : IMFAttributes(pointer)
{
    public IMFMediaBuffer ConvertToContiguousBuffer()
    { nint p; Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(41))(NativePointer, &p)); return new IMFMediaBuffer(p); }
}

public sealed unsafe class IMFMediaBuffer(nint pointer) : MFObject(pointer)
{
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint b; int max, cur;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int*, int*, int>)Slot(3))(NativePointer, &b, &max, &cur));
        buffer = b; maxLength = max; currentLength = cur;
    }
    public void Unlock() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(4))(NativePointer));
}

public sealed unsafe class IMFSourceReader(nint pointer) : MFObject(pointer)
{
    [DllImport("ole32.dll")] static extern int PropVariantClear(byte* pv);

    public void SetStreamSelection(int streamIndex, bool selected) =>
        Check(((delegate* unmanaged[Stdcall]<nint, int, int, int>)Slot(4))(NativePointer, streamIndex, selected ? 1 : 0));

    public IMFMediaType GetCurrentMediaType(int streamIndex)
    { nint p; Check(((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Slot(6))(NativePointer, streamIndex, &p)); return new IMFMediaType(p); }

    public void SetCurrentMediaType(int streamIndex, IMFMediaType type) =>
        Check(((delegate* unmanaged[Stdcall]<nint, int, nint, nint, int>)Slot(7))(NativePointer, streamIndex, 0, type.NativePointer));

    public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags,
        out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        int index, flags; long at; nint p;
        Check(((delegate* unmanaged[Stdcall]<nint, int, int, int*, int*, long*, nint*, int>)Slot(9))(
            NativePointer, (int)streamIndex, (int)controlFlags, &index, &flags, &at, &p));
        actualStreamIndex = index; streamFlags = (SourceReaderFlag)flags; timestamp = at;
        return p == 0 ? null : new IMFSample(p);
    }

    /// <summary>A PROPVARIANT read back as its integer or floating value.</summary>
    public Variant GetPresentationAttribute(SourceReaderIndex streamIndex, Guid key)
    {
        var pv = stackalloc byte[24];
        new Span<byte>(pv, 24).Clear();
        Check(((delegate* unmanaged[Stdcall]<nint, int, Guid*, byte*, int>)Slot(12))(NativePointer, (int)streamIndex, &key, pv));
        object? value = *(ushort*)pv switch
        {
            19 => *(uint*)(pv + 8),     // VT_UI4
            20 => *(long*)(pv + 8),     // VT_I8
            21 => *(ulong*)(pv + 8),    // VT_UI8
            3 => *(int*)(pv + 8),       // VT_I4
            5 => *(double*)(pv + 8),    // VT_R8
            _ => null,
        };
        PropVariantClear(pv);
        return new Variant(value);
    }
}

public sealed record Variant(object? Value);

public enum SourceReaderIndex { }

public enum SourceReaderControlFlag { None = 0 }

[Flags]
public enum SourceReaderFlag { None = 0, Endofstream = 2 }

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
}
