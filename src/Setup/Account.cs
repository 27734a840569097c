using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Clip.Setup;

/// <summary>
/// Whether Solvivan thinks you're signed in, and as whom.
///
/// The session token is stored encrypted for the current Windows user; the email, name and
/// expiry are cached in the settings so they survive restarts.
/// </summary>
public static class Account
{
    public static bool Required => Cloud.Required;

    /// <summary>When this install first ran, stamped once.</summary>
    public static DateTime FirstRun
    {
        get
        {
            var s = Ai.AiSettings.Load();
            if (s.FirstRunAt is null) { s.FirstRunAt = DateTime.UtcNow; s.Save(); }
            return s.FirstRunAt.Value;
        }
    }

    const string Offline = "Solvivan couldn't reach its server. Check the internet connection and try again.";

    /// <summary>Whether this machine holds a live Solvivan account session. No network.</summary>
    public static bool SignedIn
    {
        get
        {
            var s = Ai.AiSettings.Load();
            return !string.IsNullOrEmpty(s.AccountToken)
                && (s.AccountExpires is null || s.AccountExpires.Value > DateTime.UtcNow);
        }
    }

    /// <summary>The signed-in person, or null. No network.</summary>
    public static Account.Person? Current
    {
        get
        {
            var s = Ai.AiSettings.Load();
            return SignedIn && s.AccountEmail is not null
                ? new Person(s.AccountEmail, s.AccountFirstName ?? "", s.AccountLastName ?? "", s.AccountProvider ?? "microsoft", false)
                : null;
        }
    }

    /// <summary>May paid switches run right now? Yes unless signing in is required and you aren't.</summary>
    public static bool Allowed => !Required || SignedIn;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Solvivan.Account.v3");

    /// <summary>
    /// How close to expiry before we quietly trade a Microsoft token for a fresh Solvivan one.
    /// </summary>
    public static readonly TimeSpan RenewWithin = TimeSpan.FromDays(14);

    /// <summary>The stored token, decrypted. Null when signed out. Nothing leaves this machine.</summary>
    static string? Token
    {
        get
        {
            var stored = Ai.AiSettings.Load().AccountToken;
            if (string.IsNullOrEmpty(stored)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return null; }
        }
    }

    static string Protect(string token) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));

    static HttpRequestMessage Request(HttpMethod m, string path, object? json = null, string? bearer = null)
    {
        var msg = new HttpRequestMessage(m, Cloud.AccountsUrl + path);
        if (bearer is not null) msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        msg.Headers.Add("X-Solvivan-Version", Setup.Installer.CurrentVersion.ToString(3));
        if (json is not null) msg.Content = JsonContent.Create(json);
        return msg;
    }

    static void StoreProfile(Ai.AiSettings s, JsonElement p)
    {
        s.AccountEmail = Str(p, "email") ?? s.AccountEmail;
        s.AccountFirstName = Str(p, "firstName") ?? s.AccountFirstName;
        s.AccountLastName = Str(p, "lastName") ?? s.AccountLastName;
        s.AccountProvider = "microsoft";
        if (Str(p, "expires") is { } e &&
            DateTime.TryParse(e, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var exp))
            s.AccountExpires = exp;
        s.AccountVerifiedAt = DateTime.Now;
    }

    /// <summary>Trade a Microsoft sign-in for a Solvivan session. Returns null on success, else why it failed.</summary>
    public static async Task<string?> SignInWithIdTokenAsync(string idToken)
    {
        try
        {
            using var resp = await Http.SendAsync(Request(HttpMethod.Post, "/api/auth/microsoft", new { id_token = idToken, version = Setup.Installer.CurrentVersion.ToString(3) }));
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return "Too many sign-ins just now. Please wait a minute and try again.";
            if (!resp.IsSuccessStatusCode) return "Solvivan couldn't sign you in with that account. Please try again.";

            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var s = Ai.AiSettings.Load();
            s.AccountToken = Protect(body.GetProperty("token").GetString()!);
            StoreProfile(s, body.GetProperty("user"));
            s.Save();
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Offline; }
    }

    /// <summary>Our opaque session JWT, or null when signed out. No network — callers use it as a bearer.</summary>
    public static Task<string?> AccessTokenAsync() => Task.FromResult(SignedIn ? Token : null);

    /// <summary>
    /// Keep the account fresh: checks the session with the server, renews it when it is close to
    /// expiry and forgets it when the server refuses it. Returns false when the server couldn't
    /// be reached.
    /// </summary>
    public static async Task<bool> RefreshAsync()
    {
        var stored = Ai.AiSettings.Load();
        if (string.IsNullOrEmpty(stored.AccountToken)) return true;
        var token = Token;
        if (token is null || stored.AccountExpires is { } expires0 && expires0 <= DateTime.UtcNow)
        {
            // No readable token, or our own one lapsed: quietly sign back in with Microsoft,
            // and forget the account when that doesn't work.
            if (!await RenewQuietlyAsync())
            {
                stored = Ai.AiSettings.Load();
                Forget(stored);
                stored.Save();
            }
            return true;
        }

        try
        {
            using var resp = await Http.SendAsync(Request(HttpMethod.Get, "/api/me", bearer: token));
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                stored = Ai.AiSettings.Load();
                Forget(stored);
                stored.Save();
                return true;
            }
            // Unreachable, timed out or a server hiccup proves nothing about the session: leave
            // the token exactly as it is and report offline, rather than sign a person out over
            // a bad moment on our end.
            resp.EnsureSuccessStatusCode();

            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            stored = Ai.AiSettings.Load();
            StoreProfile(stored, body);
            stored.Save();

            // Renew well before expiry, while silent sign-in will still succeed.
            if (stored.AccountExpires is { } expires && expires - DateTime.UtcNow < RenewWithin)
                await RenewQuietlyAsync(); // best-effort: a failure leaves the current session valid

            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>Trades a silent Microsoft token for a fresh session; false when either step fails.</summary>
    static async Task<bool> RenewQuietlyAsync()
    {
        var idToken = await MicrosoftSignIn.QuietTokenAsync();
        return idToken is not null && await SignInWithIdTokenAsync(idToken) is null;
    }

    public static async Task SignOutAsync()
    {
        try
        {
            if (Token is { } t)
                using (await Http.SendAsync(Request(HttpMethod.Post, "/api/auth/signout", new { }, bearer: t))) { }
        }
        catch { /* best effort */ }

        await MicrosoftSignIn.ForgetAsync();
        var s = Ai.AiSettings.Load();
        Forget(s);
        s.Save();
    }

    static void Forget(Ai.AiSettings s)
    {
        s.AccountToken = null; s.AccountEmail = s.AccountFirstName = s.AccountLastName = null;
        s.AccountProvider = null; s.AccountVerifiedAt = null; s.AccountExpires = null;
    }

    /// <summary>
    /// Calls a remote procedure on the links data service, authorised with the service key and
    /// the person's session. Null when signed out or when the call fails.
    /// </summary>
    public static async Task<JsonElement?> CallAsync(string fn, object? args = null)
    {
        if (Token is not { } token) return null;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Cloud.LinksDataUrl + "/rest/v1/rpc/" + fn)
            {
                Content = JsonContent.Create(args ?? new { })
            };
            req.Headers.Add("apikey", Cloud.AccountsKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var raw = await resp.Content.ReadAsStringAsync();
            return string.IsNullOrWhiteSpace(raw) ? default(JsonElement) : JsonSerializer.Deserialize<JsonElement>(raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return null; }
    }

    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public sealed record Person(string Email, string FirstName, string LastName, string Provider, bool NeedsConfirm);
}
