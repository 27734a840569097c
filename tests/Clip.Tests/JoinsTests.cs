using Clip.Library;
using Xunit;

namespace Clip.Tests;

[Collection("AppPaths")]
public class JoinsTests
{
    [Fact]
    public void PictureCopySettingPicksTheFolder()
    {
        Assert.Null(AppPaths.CopyDirFor(""));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppPaths.CopyDirFor("Desktop"));
        Assert.Equal("/tmp/copies", AppPaths.CopyDirFor("/tmp/copies"));
    }

    [Fact]
    public async Task StartConversionLeavesABrokenOlderCaptureAndGoesOn()
    {
        var dir = Directory.CreateTempSubdirectory("clip-joins-").FullName;
        var captures = AppPaths.CapturesDir;
        AppPaths.CapturesDir = Path.Combine(dir, "captures");
        try
        {
            using var lib = new ClipLibrary(Path.Combine(dir, "library.db"));
            var old = Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.CapturesDir, "2001-01")).FullName, "Old.clip");
            File.WriteAllText(old, "not a capture");
            var yields = 0;
            Assert.Equal(0, await lib.ConvertOlderCapturesAsync(() => { yields++; return Task.CompletedTask; }));
            Assert.True(File.Exists(old));
            Assert.Equal(1, yields);
        }
        finally
        {
            AppPaths.CapturesDir = captures;
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
