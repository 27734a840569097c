using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace Clip.Setup;

/// Microsoft account sign-in via MSAL.
///
/// Silent acquisition first (the Windows account, then MSAL's cached
/// account), then an embedded web view, then the system browser as the last
/// resort. MSAL keeps the token in its own cache — no password, nothing of
/// ours on disk beyond MSAL's own cache file.
public static class MicrosoftSignIn
{
    /// Azure portal → App registrations. The client ID is the app's identity,
    /// not a secret (PKCE public client, no client secret exists). The
    /// SOLVIVAN_MS_CLIENT_ID environment variable overrides it for test tenants.
    public const string BuiltInClientId = "YOUR-AZURE-APP-CLIENT-ID";

    /// <summary>
    /// An empty environment variable is ignored and the built-in ID is used; the built-in
    /// placeholder reads as none configured.
    /// </summary>
    public static string ClientId =>
        (Environment.GetEnvironmentVariable("SOLVIVAN_MS_CLIENT_ID") is { Length: > 0 } v
            ? v : BuiltInClientId.StartsWith("YOUR-") ? "" : BuiltInClientId);

    public static bool Available => ClientId.Length > 0 || TokenHook is not null;

    static IPublicClientApplication? _app;
    static IntPtr _window;
    // Set by ForgetAsync so the next sign-in skips both quiet attempts and shows a picker.
    static bool _signedOut;

    /// <summary>
    /// When set, these hooks replace MSAL entirely for IdTokenAsync and QuietTokenAsync.
    /// </summary>
    internal static Func<Task<string>>? TokenHook;
    internal static Func<Task<string>>? QuietHook;

    /// <summary>
    /// The app is built once, so its parent-window lambda reads _window at call time. That way a
    /// later sign-in uses the newest window, not the first one.
    /// </summary>
    static IPublicClientApplication App(IntPtr window) => _app ??=
        PublicClientApplicationBuilder.Create(ClientId)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "Solvivan" })
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithDefaultRedirectUri()
            .WithParentActivityOrWindow(() => _window != 0 ? _window : window)
            .Build();

    // ---- System browser, last ----
    // Only used when the embedded surface did not run. Same client ID as
    // quiet/broker.
    static IPublicClientApplication? _browser;
    /// <summary>
    /// The loopback redirect lets MSAL receive the system browser's reply on a local listener.
    /// </summary>
    static IPublicClientApplication Browser() =>
        _browser ??= PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri("http://localhost")
            .Build();

    // On-brand landing page for the system-browser fallback loopback, instead
    // of MSAL's bare white page — the user lands here right after choosing a
    // Microsoft account.
    static string Page(string title, string line) =>
        "<!doctype html><meta charset=utf-8><title>Solvivan</title>" +
        "<body style=\"margin:0;height:100vh;display:grid;place-items:center;font:16px 'Segoe UI',system-ui,sans-serif;background:#f5f5f7;color:#1d1d1f\">" +
        "<div style=\"text-align:center\">" +
        "<img src=\"https://capture.example/mark-color-128.png\" width=64 height=64 alt=\"\">" +
        $"<h1 style=\"font-weight:600;font-size:24px;margin:16px 0 6px\">{System.Net.WebUtility.HtmlEncode(Ui.L.T(title))}</h1>" +
        $"<p style=\"color:#6e6e73;margin:0\">{System.Net.WebUtility.HtmlEncode(Ui.L.T(line))}</p></div>";

    // ---- Embedded browser, after the quiet attempts ----
    static IPublicClientApplication? _inApp;
    static IPublicClientApplication InApp() =>
        _inApp ??= PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
            .Build();

    static async Task<string?> IdTokenAsync(IntPtr window)
    {
        if (TokenHook is not null) return await TokenHook();
        // This is set before App() so the cached app's parent lambda sees the current window.
        _window = window;
        var app = App(window);
        try
        {
            // The first attempt uses the account signed in to Windows, through the broker, with no
            // UI.
            if (!_signedOut)
                return (await app.AcquireTokenSilent(Scopes, PublicClientApplication.OperatingSystemAccount).ExecuteAsync()).IdToken;
        }
        catch (MsalException)
        {
        }
        try
        {
            // The second attempt uses the first account in MSAL's cache, also silently. With no
            // cached account it falls through.
            var account = (await app.GetAccountsAsync()).FirstOrDefault();
            if (account is not null && !_signedOut)
                return (await app.AcquireTokenSilent(Scopes, account).ExecuteAsync()).IdToken;
        }
        catch (MsalException)
        {
        }
        // Embedded browser — no Windows account picker, no system browser.
        try
        {
            return (await InApp().AcquireTokenInteractive(Scopes)
                .WithPrompt(Prompt.SelectAccount)
                .WithUseEmbeddedWebView(true)
                .WithParentActivityOrWindow(window)
                .WithEmbeddedWebViewOptions(new EmbeddedWebViewOptions { Title = Ui.L.T("Sign in to Solvivan") })
                .ExecuteAsync()).IdToken;
        }
        catch (MsalClientException e) when (e.ErrorCode == "authentication_canceled") { return null; }
        catch (MsalException) { }
        // System-browser fallback, with our own loopback landing page.
        try
        {
            // A cancel here also returns null. Any other exception propagates to the caller.
            return (await Browser().AcquireTokenInteractive(Scopes)
                .WithPrompt(Prompt.SelectAccount)
                .WithUseEmbeddedWebView(false)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = Page("You're signed in to Solvivan.", "You can close this tab and go back to Solvivan."),
                    HtmlMessageError = Page("That didn't work.", "Close this tab and try again in Solvivan.")
                }).ExecuteAsync()).IdToken;
        }
        catch (MsalClientException e) when (e.ErrorCode == "authentication_canceled") { return null; }
    }

    /// Gets a token without raising any window. Null when there's no cached
    /// account or it won't renew quietly, which tells the caller not to stall.
    public static async Task<string?> QuietTokenAsync()
    {
        if (QuietHook is not null) return await QuietHook();
        if (ClientId.Length == 0) return null;
        try
        {
            // A sign-in through the embedded view or the system browser is cached by that app alone,
            // so it renews there.
            foreach (var other in new[] { _inApp, _browser })
                if (other is not null && (await other.GetAccountsAsync()).FirstOrDefault() is { } signedIn)
                    return (await other.AcquireTokenSilent(Scopes, signedIn).ExecuteAsync()).IdToken;
            var app = App(IntPtr.Zero);
            var account = (await app.GetAccountsAsync()).FirstOrDefault();
            // With no cached account, it tries the Windows account through the broker.
            return (await app.AcquireTokenSilent(Scopes, account ?? PublicClientApplication.OperatingSystemAccount)
                .ExecuteAsync()).IdToken;
        }
        catch (Exception e) when (e is MsalException or InvalidOperationException)
        {
            return null;
        }
    }

    /// Signs the Microsoft account out of this app entirely, so the next
    /// sign-in shows an account picker rather than silently re-using the one
    /// already signed in — MSAL keeps its own cached account and token across
    /// our sign-out.
    public static async Task ForgetAsync()
    {
        LastName = default;
        _signedOut = true;
        // Each app built in this process forgets its accounts; one not built here removes none.
        foreach (var app in new[] { _app, _inApp, _browser })
        {
            if (app is null) continue;
            try
            {
                foreach (var a in await app.GetAccountsAsync())
                    await app.RemoveAsync(a);
            }
            catch (MsalException) { }
        }
    }

    static System.Text.Json.JsonDocument Claims(string idToken)
    {
        // The payload is the second JWT segment, in base64url. Mapping - and _ back gives plain
        // base64.
        var payload = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four. Length 10 gets "==" to make 12, and length 12
        // gets none.
        return System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(
            payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
    }

    /// The e-mail address in a token we already hold — a convenience for
    /// suggesting an address, not an identity claim.
    public static string? EmailIn(string idToken)
    {
        try
        {
            using var doc = Claims(idToken);
            // email is tried before preferred_username, and only values containing '@' are
            // accepted.
            foreach (var c in new[] { "email", "preferred_username" })
                if (doc.RootElement.TryGetProperty(c, out var v) && v.GetString() is { } e
                    && e.Contains('@')) return e;
            return null;
        }
        catch { return null; }
    }

    /// Name claims from the signed ID token — display hints only, same as e-mail.
    /// Many personal accounts only expose `name`; we split it for the form.
    public static (string First, string Last) NameIn(string idToken)
    {
        try
        {
            using var doc = Claims(idToken);
            // Split `name` only when no given name is declared.
            string S(string n) => !doc.RootElement.TryGetProperty(n, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.String
                ? "" : v.GetString()!.Trim();
            var first = S("given_name");
            var last = S("family_name");
            if (first.Length == 0)
            {
                var name = S("name");
                if (name is { Length: > 0 })
                {
                    // "Jane Q Doe" gives first "Jane" and last "Q Doe". With no space, the whole
                    // name becomes the first name.
                    var sp = name.IndexOf(' ');
                    if (sp <= 0) { first = name; last = ""; }
                    else { first = name[..sp]; last = name[(sp + 1)..].Trim(); }
                }
            }
            return (first, last);
        }
        catch { return ("", ""); }
    }

    /// Names from the last interactive sign-in, for form prefill.
    public static (string First, string Last)? LastName { get; internal set; }

    /// Everything the account button does, against a server of our choosing:
    /// sign in, exchange the token for a session, read the session back, check
    /// in as an install would, then sign out. A hidden 1×1 window stands in as
    /// the parent.
    internal static async Task<string> TryAgainstAsync(string server)
    {
        // The window sits off-screen at -100,-100, so the 1×1 parent is never visible.
        var host = new System.Windows.Window
        {
            Width = 1, Height = 1, WindowStyle = System.Windows.WindowStyle.None,
            ShowInTaskbar = false, Left = -100, Top = -100,
        };
        // The window must be shown first, because WindowInteropHelper.Handle is zero until it is.
        host.Show();
        try
        {
            var id = await IdTokenAsync(new System.Windows.Interop.WindowInteropHelper(host).Handle);
            if (id is null) return "CANCELLED the account picker was closed";
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"Solvivan/{Installer.CurrentVersion.ToString(3)} (Windows)");
            // The trailing slash is trimmed so the paths below don't produce "//api".
            server = server.TrimEnd('/');
            var body = new System.Text.Json.Nodes.JsonObject { ["id_token"] = id, ["version"] = Installer.CurrentVersion.ToString(3) };
            var r = await http.PostAsync(server + "/api/auth/microsoft",
                new System.Net.Http.StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
            var got = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode) return $"FAILED sign-in {(int)r.StatusCode} {got}";
            using var doc = System.Text.Json.JsonDocument.Parse(got);
            // A response without "token" or "user" throws, and the catch reports it as FAILED.
            var session = doc.RootElement.GetProperty("token").GetString()!;
            var user = doc.RootElement.GetProperty("user");
            var me = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, server + "/api/me");
            me.Headers.Authorization = new("Bearer", session);
            var checkIn = await http.SendAsync(me);
            var gone = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, server + "/api/auth/signout")
                { Content = new System.Net.Http.StringContent("{}") };
            gone.Headers.Authorization = new("Bearer", session);
            await http.SendAsync(gone);
            // Forgetting the MSAL account here makes the next run show the account picker again.
            await ForgetAsync();
            return $"OK signed in as {user.GetProperty("email").GetString()} ({user.GetProperty("firstName").GetString()} {user.GetProperty("lastName").GetString()}, {user.GetProperty("kind").GetString()}), session until {user.GetProperty("expires").GetString()}, check-in {(int)checkIn.StatusCode}, signed out again";
        }
        catch (Exception ex) { return $"FAILED {ex.GetType().Name}: {ex.Message}"; }
        finally { host.Close(); }
    }

    /// Interactive sign-in for the account button. Empty when the person
    /// cancelled; otherwise the result of exchanging the token for an account.
    public static async Task<string?> SignInAsync(IntPtr window)
    {
        string? id;
        try
        {
            id = await IdTokenAsync(window);
        }
        catch (MsalException)
        {
            // Only the system-browser step lets MSAL errors out of IdTokenAsync, apart from
            // cancels.
            return "Microsoft sign-in didn't work. Please try again.";
        }
        if (id is null) return "";
        _signedOut = false;
        // Names are stored before the exchange, so prefill works even if the server call fails.
        LastName = NameIn(id);
        return await Account.SignInWithIdTokenAsync(id);
    }

    /// <summary>
    /// Requesting email lets the ID token carry the email claim that EmailIn reads.
    /// </summary>
    static readonly string[] Scopes = { "email" };
}
