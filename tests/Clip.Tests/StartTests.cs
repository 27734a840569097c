using System.Reflection;
using Xunit;

namespace Clip.Tests;

public class StartTests
{
    [Fact]
    public void ProgramAssemblyIsSolvivan() =>
        Assert.Equal("Solvivan", AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "Solvivan.dll")).Name);
}
