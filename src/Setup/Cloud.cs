using Clip.Ai;

namespace Clip.Setup;

/// <summary>Where the publisher's services live. The account and links services follow
/// <see cref="AiSettings.CloudUrl"/> and the update feed <see cref="AiSettings.UpdatesUrl"/> when
/// set (read on every access), so a run can point either at another server.</summary>
public static class Cloud
{
    const string Home = "https://solvivan.example";

    /// <summary>Holds update.json, news.json and the update zips; no trailing '/'.</summary>
    public static string UpdatesUrl =>
        (AiSettings.Load().UpdatesUrl is { Length: > 0 } u ? u : "https://capture.example/updates").TrimEnd('/');

    public static string AccountsUrl =>
        (AiSettings.Load().CloudUrl is { Length: > 0 } c ? c : Home).TrimEnd('/');

    public static string LinksDataUrl => AccountsUrl;

    /// <summary>The links data service's public client key (sent as apikey; not a secret).</summary>
    public static string AccountsKey => "solvivan-public";

    /// <summary>Paid switches need a signed-in account.</summary>
    public static bool Required => true;
}
