using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Clip.Ai;

namespace Clip.Setup;

/// <summary>
/// News and promotions: small announcements Solvivan shows now and then. All of it
/// lives in one file the service publishes next to the updates, and it is signed:
/// Solvivan won't show a line of it that a trusted key didn't sign. Important items
/// skip the gap between announcements and the "no announcements" setting.
/// One item is one thing to tell people: an offer, an important note, or an
/// announcement. From and Until bound the dates when it may be shown.
/// </summary>
public sealed record NewsItem
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "promo";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string? Button { get; init; }
    public string? Url { get; init; }
    public string? Secondary { get; init; }
    public string? Image { get; init; }
    public string? Badge { get; init; }
    /// <summary>White text on a coloured panel: a hex like #0E3B64.</summary>
    public string? Accent { get; init; }
    public string? Fine { get; init; }
    public DateTime? From { get; init; }
    public DateTime? Until { get; init; }
    public string? MinVersion { get; init; }
    public string? MaxVersion { get; init; }
    /// <summary>Show only within this many days of the first run.</summary>
    public int? NewWithinDays { get; init; }
    /// <summary>Hide until Solvivan has been in use this many days since the first run.</summary>
    public int? UsedForDays { get; init; }
    /// <summary>Percent who see it (each device has its own fixed 0-99 number).</summary>
    public int Rollout { get; init; } = 100;
    public string Layout { get; init; } = "card";
    public string? Label { get; init; }
    public string? Background { get; init; }
    public string? ButtonColor { get; init; }
    public string? OfferTop { get; init; }
    public string? Offer { get; init; }
    public string? OfferBottom { get; init; }
    /// <summary>The price's own colour (hex).</summary>
    public string? OfferColor { get; init; }
    public string? Pattern { get; init; }
    public string? Tagline { get; init; }

    [JsonIgnore] public bool Important => Kind == "important";
}

public static class NewsSigning
{
    internal static string? TestKey;
    public static readonly string[] TrustedKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEodqLT/1SYeazV4WITlUg6AC26bEXj+DNMcs0ij6mtllyxCTgL2gMUgUis+JbbPZemJM0+nkarZocyMvnPxD8mA==",
    ];
    public static bool Verify(byte[] payload, byte[] signature)
        => Verify(TrustedKeys.Append(TestKey!), payload, signature)
        // Falls back to the update signing keys, so a file signed for updates is also accepted as
        // news.
        || UpdateSigning.Verify(payload, signature);

    /// <summary>Whether one of <paramref name="keys"/> signed the payload (the update keys are checked the same way).</summary>
    internal static bool Verify(IEnumerable<string?> keys, byte[] payload, byte[] signature)
    {
        foreach (var trusted in keys)
        {
            // Skips blank entries, which includes the test key when none is set.
            if (string.IsNullOrWhiteSpace(trusted)) continue;
            try
            {
                // A key that fails to import throws CryptographicException and the loop moves on
                // to the next one.
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trusted), out _);
                if (key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return true;
            }
            catch (CryptographicException) { /* try the next key */ }
        }
        return false;
    }
}

public sealed class NewsService
{
    private readonly CaptureService _svc;
    private NewsItem? _waiting;
    private readonly DispatcherTimer _check = new() { Interval = TimeSpan.FromHours(6) };
    private readonly DispatcherTimer _retry = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>For testing: fake news text, the current time, and a quiet device.</summary>
    internal static Func<Task<string>>? FetchHook;
    internal static Func<DateTime>? NowHook;
    internal static Func<bool>? QuietHook;
    public static string LastProblem { get; private set; } = "";
    private readonly DateTime _started = DateTime.UtcNow;

    private const int QUNS_BUSY = 2;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const int QUNS_PRESENTATION_MODE = 4;
    private const int QUNS_QUIET_TIME = 6;

    public NewsService(CaptureService svc)
    {
        _svc = svc;
        _check.Tick += async (_, _) => await CheckAsync();
        // Retries until a quiet moment, then stops; a newer check may replace the waiting item
        // before that.
        _retry.Tick += (_, _) => { if (_waiting is { } n && Quiet()) { _retry.Stop(); Show(n); } };
    }

    private static DateTime Now => NowHook?.Invoke() ?? DateTime.UtcNow;
    public static string Url => Cloud.UpdatesUrl + "/news.json";
    public static readonly TimeSpan Gap = TimeSpan.FromDays(7);

    public void Start(TimeSpan firstCheck)
    {
        var first = new DispatcherTimer { Interval = firstCheck };
        // The one-off first check stops itself, and the six-hourly timer runs on its own from
        // Start.
        first.Tick += async (_, _) => { first.Stop(); await CheckAsync(); };
        first.Start();
        _check.Start();
    }

    public async Task<NewsItem?> CheckAsync()
    {
        try
        {
            var json = FetchHook != null ? await FetchHook()
                : await Http.GetStringAsync(Url + "?t=" + (DateTime.UtcNow.Ticks / 36_000_000_000));
            if (string.IsNullOrWhiteSpace(json)) return null;
            var best = Choose(Parse(json), AiSettings.Load(), Now);
            if (best == null) return null;
            // Shown only while the user isn't busy; otherwise it waits and
            // tries again every few minutes.
            if (Quiet()) Show(best);
            else { _waiting = best; _retry.Start(); }
            return best;
        }
        catch (Exception ex) { LastProblem = ex.Message; return null; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The items in a signed news file; none if it isn't signed by a trusted key.</summary>
    public static List<NewsItem> Parse(string signedJson)
    {
        using var doc = JsonDocument.Parse(signedJson);
        if (!doc.RootElement.TryGetProperty("manifest", out var manifestEl)
            || !doc.RootElement.TryGetProperty("signature", out var sigEl))
        {
            LastProblem = "news isn't signed: ignored"; return [];
        }
        // The signature covers the raw decoded bytes, and those same bytes are parsed below, so
        // nothing outside the signed manifest is ever read as an item.
        var payload = Convert.FromBase64String(manifestEl.GetString()!);
        if (!NewsSigning.Verify(payload, Convert.FromBase64String(sigEl.GetString()!)))
        {
            LastProblem = "news signature doesn't match Solvivan's key, ignored"; return [];
        }
        using var manifest = JsonDocument.Parse(payload);
        return manifest.RootElement.TryGetProperty("items", out var items)
            ? JsonSerializer.Deserialize<List<NewsItem>>(items, Json) ?? [] : [];
    }

    /// <summary>The one item to show: important first, then the first one that applies, hasn't been seen, and fits the time between announcements.</summary>
    public static NewsItem? Choose(IEnumerable<NewsItem> items, AiSettings s, DateTime now)
    {
        var version = Installer.CurrentVersion;
        // With no recorded first run, the install counts as starting now, so NewWithinDays passes
        // and any UsedForDays above zero fails.
        DateTime installed = s.FirstRunAt ?? now;
        // The gap counts from the last non-important item shown; important items never restart it.
        bool announcementsAllowed = s.NewsLastShownAt == null || now - s.NewsLastShownAt.Value >= Gap;
        // The sort is stable, so important items come first but each group keeps the file's own
        // order, and the first match wins.
        foreach (var n in items.OrderByDescending(i => i.Important))
        {
            if (string.IsNullOrWhiteSpace(n.Id) || string.IsNullOrWhiteSpace(n.Title)
                || s.NewsSeen.Contains(n.Id)) continue;
            if (!n.Important && (!s.NewsTips || !announcementsAllowed)) continue;   // "no ads" / too soon
            if (n.From is { } f && now < f) continue;                                 // not yet
            if (n.Until is { } u && now > u) continue;                                // expired
            // A version string that doesn't parse is treated as no limit rather than as a reason
            // to skip the item.
            if (n.MinVersion is { } mv && Version.TryParse(mv, out var min) && version < min) continue;
            if (n.MaxVersion is { } xv && Version.TryParse(xv, out var max) && version > max) continue;
            if (n.NewWithinDays is { } days && (now - installed).TotalDays > days) continue;
            if (n.UsedForDays is { } need && (now - installed).TotalDays < need) continue;
            // Rollout 30 keeps devices whose bucket is 0-29 and skips 30-99; values outside 0-100
            // are clamped, so a negative rollout hides the item from every device.
            if (n.Rollout < 100 && Updater.Bucket >= Math.Clamp(n.Rollout, 0, 100)) continue;
            if (n.Url is { } link && !(Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)) continue; // never a plain-text web address
            return n;
        }
        return null;
    }

    private bool Quiet()
    {
        if (QuietHook != null) return QuietHook();
        // Nothing is shown while recording, during the first minute after start, or while a card
        // is already open.
        if (_svc.IsRecording || DateTime.UtcNow - _started < TimeSpan.FromMinutes(1)
            || NewsCard.Current != null) return false;   // one is already up
        // If the shell query fails, the device counts as quiet so news isn't held back forever.
        if (QueryUserNotificationStateApi(out var state) != 0) return true;
        var busy = state is QUNS_RUNNING_D3D_FULL_SCREEN or QUNS_PRESENTATION_MODE or QUNS_BUSY
            or QUNS_QUIET_TIME;
        return !busy;
    }

    [DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")]
    private static extern int QueryUserNotificationStateApi(out int state);

    /// <summary>Marks the item seen, starts the gap after an announcement, and shows the card.</summary>
    public static NewsCard? Show(NewsItem n)
    {
        var s = AiSettings.Load();
        if (!s.NewsSeen.Contains(n.Id))
            s.NewsSeen = [.. s.NewsSeen.Append(n.Id).TakeLast(200)]; // don't show the same one twice
        // Important items don't touch the last-shown time, so they never delay the next
        // announcement.
        if (!n.Important) s.NewsLastShownAt = Now;
        s.Save();
        return NewsCard.Present(n);
    }
}
