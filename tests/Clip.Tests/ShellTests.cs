using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using Clip.Model;
using Clip.Shell;
using Xunit;

namespace Clip.Tests;

public class ShellTests
{
    [Fact]
    public void PropertyHandlerReadsTheCapturesWordsFromItsBytes()
    {
        // A .clip's meta.json under ClipFile.Save's names (ClipMeta itself can't be serialized here: OcrWord.Rect is a WPF
        // type; the pictures need WPF too, and the handler reads none of them).
        var meta = new ClipMeta { App = "Acme Cloud Console", WindowTitle = "Invoices", Tags = ["zz-sorttest", "uat"], OcrText = "Billing\nPaid" };
        meta.Ai.Title = "Billing overview";
        var clip = new MemoryStream();
        using (var zip = new ZipArchive(clip, ZipArchiveMode.Create, true))
        using (var s = zip.CreateEntry("meta.json").Open())
            JsonSerializer.Serialize(s, new { meta.App, meta.WindowTitle, meta.Tags, meta.OcrText, Ai = new { meta.Ai.Title } }, ClipFile.Json);

        // Handed over as Windows and the self-test's Explorer check do: the file's bytes through an IStream.
        var handler = new ClipPropertyHandler();
        handler.Initialize(new BytesStream(clip.ToArray()), 0);
        string Prop(ClipPropertyHandler.Key key) => handler.GetStore(0, 0).GetValue(key).Value;
        Assert.Equal("Billing overview", Prop(ClipPropertyHandler.Key.Title));
        Assert.Equal("zz-sorttest; uat", Prop(ClipPropertyHandler.Key.Keywords));
        Assert.Equal("Billing\nPaid", Prop(ClipPropertyHandler.Key.Comment));
        Assert.Equal("Acme Cloud Console", Prop(ClipPropertyHandler.Key.Company));
    }

    // The self-test's ReadStream sits in SelfTestAll, which loads WPF; the handler calls only Read.
    sealed class BytesStream(byte[] data) : IStream
    {
        readonly MemoryStream _s = new(data);
        public void Read(byte[] pv, int cb, nint pcbRead) => Marshal.WriteInt32(pcbRead, _s.Read(pv, 0, cb));
        public void Write(byte[] pv, int cb, nint pcbWritten) => throw new NotSupportedException();
        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition) => throw new NotSupportedException();
        public void SetSize(long libNewSize) => throw new NotSupportedException();
        public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw new NotSupportedException();
        public void Commit(int grfCommitFlags) => throw new NotSupportedException();
        public void Revert() => throw new NotSupportedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Stat(out STATSTG pstatstg, int grfStatFlag) => throw new NotSupportedException();
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
    }
}
