using System.IO;
using Clip.Ai;

namespace Clip;

// Members of SelfTestAll (moved from SelfTestAll.HelpersAndFakes.cs) that wait for product classes nobody has written yet:
// AskAi.PresentAsync and CrashReports.OfferAsync. Nothing calls them; this file stays out of the build until
// those classes exist.
public static partial class SelfTestAll
{
    static Task<string> Info(string text, string file)
    {
        return AskAi.PresentAsync("Clip — AI answer", text, File.ReadAllText(file));
    }

    /// <summary>Offers any pending crash reports straight away, then lets the UI settle.</summary>
    static async Task Report()
    {
        await CrashReports.OfferAsync(TimeSpan.Zero);
        await Settle();
    }
}
