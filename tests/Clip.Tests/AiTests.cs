using Clip.Ai;
using Xunit;

namespace Clip.Tests;

public class AiJsonTests
{
    [Fact]
    public void FindsTheFirstWholeObjectInProseFencesAndStrings()
    {
        using var fenced = AiJson.Extract("Sure! ```json\n{\"title\":\"a } b\",\"n\":{\"x\":\"\\\"{\"}}\n``` done");
        Assert.Equal("a } b", fenced!.RootElement.GetProperty("title").GetString());
        Assert.Equal("\"{", fenced.RootElement.GetProperty("n").GetProperty("x").GetString());
        // a broken candidate is skipped for the next one
        using var next = AiJson.Extract("{not json} then {\"ok\":1}");
        Assert.Equal(1, next!.RootElement.GetProperty("ok").GetInt32());
        // a reply cut off mid-object
        Assert.Null(AiJson.Extract("{\"title\":\"half"));
    }
}
