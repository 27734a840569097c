using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clip.Ai;
using Clip.Setup;
using Xunit;

namespace Clip.Tests;

/// <summary>Setup tests share the settings file and the test keys, so they run one at a time with
/// the settings (XDG_DATA_HOME) and data folder in a temporary folder.</summary>
[CollectionDefinition("setup", DisableParallelization = true)]
public sealed class SetupCollection
{
    internal static readonly string Home = Directory.CreateTempSubdirectory("solvivan-setup-").FullName;
    internal static void Use()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Library.AppPaths.DataDir = Directory.CreateDirectory(Path.Combine(Home, "Solvivan")).FullName;
    }
    internal static void Edit(Action<AiSettings> change) { var s = AiSettings.Load(); change(s); s.Save(); }
}

[Collection("setup")]
public class StartGuardTests
{
    [Fact]
    public void TheThirdUnfinishedStartWithinTenMinutesStops()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("starts-").FullName, "starts.log");
        StartGuard.PathOverride = file;
        try
        {
            var now = DateTime.UtcNow;
            Assert.False(StartGuard.Begin(now));
            Assert.False(StartGuard.Begin(now.AddMinutes(1)));
            Assert.True(StartGuard.Begin(now.AddMinutes(2)) && StartGuard.Tripped);
            Assert.False(StartGuard.Begin(now.AddMinutes(3)));   // counted from zero again
            StartGuard.Finish();
            for (int m = 4; m <= 6; m++) { Assert.False(StartGuard.Begin(now.AddMinutes(m))); StartGuard.Finish(); }

            File.Delete(file);
            Assert.False(StartGuard.Begin(now));
            Assert.False(StartGuard.Begin(now.AddMinutes(11)));
            Assert.False(StartGuard.Begin(now.AddMinutes(22)));
        }
        finally { StartGuard.Finish(); StartGuard.PathOverride = null; }
    }
}
