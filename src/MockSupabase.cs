/*
 * Runs an HTTP server on a random loopback port that imitates the sign-in, profile, sharing and
 * crash-report endpoints the client calls, so tests can point the client at it and then inspect
 * what arrived. The constructor starts the listener and a background loop that takes one request
 * at a time and passes it to Handle. Handle routes by path to HandleAccount, HandleShare or a
 * GoTrue/PostgREST-style switch. Routes that need a caller map the bearer token through _access to
 * an email. Tests read the public fields and counters afterwards, can revoke sessions with
 * EndSessions or ExpireAccessTokens, and call Dispose to stop the listener, which ends the loop.
 */
namespace Clip;

using System.Net;
using System.Text;
using System.Text.Json;

/// <summary>
/// A GoTrue/PostgREST lookalike for tests.
/// </summary>
internal sealed class MockSupabase : IDisposable
{
    public string Url { get; }
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by email with case ignored, so the same address in another case finds the same user;
    /// every sign-in path goes through Ensure and fills this.
    /// </summary>
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One-time auth code mapped to the email it signs in and the PKCE challenge the exchange must
    /// match; the PKCE grant removes the entry on first use.
    /// </summary>
    private readonly Dictionary<string, (string email, string challenge)> _codes = [];
    /// <summary>
    /// Shared by both sign-in flows, so clearing it signs out callers of every route that checks a
    /// bearer.
    /// </summary>
    private readonly Dictionary<string, string> _access = []; // token -> email
    /// <summary>
    /// Refresh token mapped to email; the refresh grant removes the token it consumes, so each
    /// refresh token works once.
    /// </summary>
    private readonly Dictionary<string, string> _refresh = [];
    /// <summary>
    /// Pending six-digit codes keyed by email with case ignored; verify removes the entry, so a
    /// code cannot be reused.
    /// </summary>
    private readonly Dictionary<string, (string code, string challenge, string redirect)> _otp =
        new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Crashes = [];
    public readonly List<byte[]> CrashClips = [];
    /// <summary>
    /// What would have been emailed for the last OTP request: the address, the sign-in link
    /// carrying an auth code, and the six-digit code.
    /// </summary>
    public (string Email, string Link, string Code)? LastEmail;
    // token -> (type, title, file, uploader email)
    public readonly Dictionary<string, (string Type, string Title, byte[] Bytes, string Who)> Shares = [];
    // (token, name) -> bytes
    public readonly Dictionary<(string, string), byte[]> Assets = [];
    /// <summary>
    /// Sent to the client by /api/share/start as the part size it should upload in.
    /// </summary>
    public int PartBytes = 512 * 1024; // size parts small in tests, to exercise the loop
    public readonly Dictionary<string, string> LinkSettings = [];
    public readonly HashSet<string> Kept = [];
    public int Logouts;
    public int IdTokenSignIns;
    public readonly List<string> SignIns = [];
    /// <summary>
    /// Uploads in progress keyed by share token; Parts is sorted by part number, so concatenating
    /// its values at finish gives the file in order whatever order the parts arrived in.
    /// </summary>
    private readonly Dictionary<string, (string Type, string Title, long Size, bool Keep, SortedDictionary<int, byte[]> Parts)> _uploads = [];
    public int PartsReceived;
    /// <summary>
    /// Lifetime of tokens from the Microsoft ID-token route, stored in _expires and echoed back as
    /// the profile expiry.
    /// </summary>
    public int SessionDays = 180;
    private readonly Dictionary<string, DateTime> _expires = []; // token -> when it stops working
    /// <summary>
    /// Last value of the version header on an account request; a request without the header leaves
    /// the previous value.
    /// </summary>
    public string? LastVersion;

    public MockSupabase()
    {
        // Picks a port from 17600 to 17899, so separate instances are unlikely to collide on the
        // same port.
        var port = 17600 + Random.Shared.Next(300);
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop runs without being awaited; it ends when Dispose stops the listener and
        // GetContextAsync throws.
        _ = Task.Run(Loop);
    }

    /// <summary>
    /// Returns the existing user for the email when there is one, leaving its names and provider
    /// untouched; only a new user takes the given values.
    /// </summary>
    private User Ensure(string email, string first, string last, string provider)
    {
        if (!Users.TryGetValue(email, out var u)) Users[email] = u = new User
        { Email = email, First = first, Last = last, Provider = provider };
        return u;
    }

    public sealed class User
    {
        public string Id = Guid.NewGuid().ToString();
        public string Email = "", First = "", Last = "", Provider = "";
        public DateTime? ConfirmedAt;
    }

    /// <summary>
    /// Issues a fresh access and refresh token pair for the user and records both against the
    /// email, so later bearer lookups and refresh grants can find the user.
    /// </summary>
    private object Session(User u)
    {
        var access = Guid.NewGuid().ToString("N");
        var refresh = Guid.NewGuid().ToString("N");
        _access[access] = u.Email;
        _refresh[refresh] = u.Email;
        return new
        {
            access_token = access, refresh_token = refresh, expires_in = 3600, token_type = "bearer",
            user = new { id = u.Id, email = u.Email, app_metadata = new { provider = u.Provider } },
        };
    }

    /// <summary>
    /// needs_confirmation is true when the user never confirmed or confirmed more than 365 days
    /// ago; a user confirmed 400 days ago must confirm again.
    /// </summary>
    private static object Profile(User u) =>
        new { email = u.Email, first_name = u.First, last_name = u.Last, provider = u.Provider,
              needs_confirmation = u.ConfirmedAt is null || u.ConfirmedAt < DateTime.UtcNow.AddDays(-365) };

    /// <summary>
    /// Applies the PKCE S256 transform: SHA-256 of the ASCII verifier, base64 with padding removed
    /// and + and / swapped for - and _, compared to the stored challenge.
    /// </summary>
    private static bool PkceOk(string verifier, string challenge) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
               .TrimEnd('=').Replace('+', '-').Replace('/', '_') == challenge;

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stopping the listener makes GetContextAsync throw, which is the loop's exit.
            try { ctx = await _listener.GetContextAsync(); } catch { break; }
            // Handle runs synchronously, so requests are served one after another; any exception,
            // such as a missing key or bad JSON, becomes a 500 carrying its message.
            try { Handle(ctx); }
            catch (Exception e) { Reply(ctx, 500, new { message = e.Message }); }
        }
    }

    /// <summary>
    /// A null body sends the status alone, which is how the 204 replies carry no content; Close
    /// ends the response in every case.
    /// </summary>
    private static void Reply(HttpListenerContext ctx, int status, object? json)
    {
        ctx.Response.StatusCode = status;
        if (json is not null)
        {
            var b = JsonSerializer.SerializeToUtf8Bytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(b);
        }
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    // The server's memory of a session is what makes "sign out everywhere" mean something: one
    // device's sign-out has to lock the others out.
    public void EndSessions() { lock (_access) { _access.Clear(); _expires.Clear(); } }

    /// <summary>
    /// The Microsoft route mints its own session token with an expiry; the other account routes
    /// read the bearer's email and expiry under the _access lock.
    /// </summary>
    private void HandleAccount(HttpListenerContext ctx, string path)
    {
        // This local Profile hides the static one and has a different shape: the names, kind and
        // expiry that Account reads.
        object Profile(User p, DateTime until) =>
            new { email = p.Email, firstName = p.First, lastName = p.Last, kind = "personal", expires = until.ToString("o") };
        LastVersion = ctx.Request.Headers["X-Solvivan-Version"] ?? LastVersion;
        var bearer = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        if (path == "/api/auth/microsoft" && ctx.Request.HttpMethod == "POST")
        {
            using var body = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            var token = body.RootElement.TryGetProperty("id_token", out var t) ? t.GetString() ?? "" : "";
            // A token from which no email can be read is refused before any user is created.
            var email = Clip.Setup.MicrosoftSignIn.EmailIn(token);
            if (email is null) { Reply(ctx, 401, new { message = "Not a Microsoft sign-in." }); return; }
            var (first, last) = Clip.Setup.MicrosoftSignIn.NameIn(token);
            var u = Ensure(email, first, last, "microsoft");
            // Names from the token overwrite stored names only when a first name was found, so a
            // token without names leaves an existing user's names alone.
            if (first.Length > 0) { u.First = first; u.Last = last; }
            IdTokenSignIns++;
            var tok = Guid.NewGuid().ToString("N");
            var exp = DateTime.UtcNow.AddDays(SessionDays);
            // The token goes into the same _access map the other routes read, so it also
            // authorizes share requests.
            lock (_access) { _access[tok] = u.Email; _expires[tok] = exp; }
            Reply(ctx, 200, new { token = tok, expires_at = exp.ToString("o"), user = Profile(u, exp) });
            return;
        }
        // Who is this: a session we issued? Anything else ends "signed out" rather than 500ing.
        string? who;
        DateTime until;
        lock (_access) { who = _access.GetValueOrDefault(bearer); until = _expires.GetValueOrDefault(bearer); }
        if (path == "/api/auth/signout")
        {
            // Removes only the presented token and counts a logout even when the token was
            // unknown.
            lock (_access) { _access.Remove(bearer); _expires.Remove(bearer); }
            Logouts++;
            Reply(ctx, 200, new { ok = true });
        }
        else if (path == "/api/me" && who is not null && Users.TryGetValue(who, out var me))
            Reply(ctx, 200, Profile(me, until));
        else Reply(ctx, 401, new { message = "Signed out." }); // /api/auth/signin lands here
    }

    private void HandleShare(HttpListenerContext ctx, string path)
    {
        // Requires sign-in, so every share has a name on it.
        var bearer = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        string? who;
        lock (_access) who = _access.TryGetValue(bearer, out var w) ? w : null;
        if (who is null)
        {
            Reply(ctx, 401, new { error = "Sign in to Solvivan to share links." });
            return;
        }
        // Splits paths like /api/share/abc/part/3 into api, share, abc, part, 3, so seg[2] is the
        // share token and seg[4] the part number or asset name.
        var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (ctx.Request.HttpMethod == "PUT" && seg.Length == 5 && seg[3] == "asset")
        {
            // Stores the asset under token and name without checking that the share exists; a
            // second upload to the same pair replaces the bytes.
            using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); lock (Assets) Assets[(seg[2], seg[4])] = ms.ToArray(); }
            Reply(ctx, 200, new { ok = true });
        }
        else if (ctx.Request.HttpMethod == "POST" && path == "/api/share/start")
        {
            using var body = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            // Share tokens are the first 10 hex characters of a new GUID; the upload id handed
            // back is that token with an up- prefix and must accompany every part.
            var token = Guid.NewGuid().ToString("N")[..10];
            lock (_uploads) _uploads[token] = (body.RootElement.GetProperty("type").GetString()!,
                body.RootElement.GetProperty("title").GetString() ?? "",
                body.RootElement.GetProperty("size").GetInt64(),
                body.RootElement.GetProperty("keep").GetBoolean(),
                new());
            Reply(ctx, 200, new { id = token, uploadId = "up-" + token, partBytes = PartBytes });
        }
        else if (ctx.Request.HttpMethod == "PUT" && seg.Length == 5 && seg[3] == "part")
        {
            using var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            lock (_uploads)
            {
                // A part is accepted only for a started upload whose uploadId query matches the
                // token; anything else gets 403.
                if (!_uploads.TryGetValue(seg[2], out var up) || ctx.Request.QueryString["uploadId"] != "up-" + seg[2])
                { Reply(ctx, 403, new { error = "Not your upload." }); return; }
                // Sending the same part number again replaces the earlier bytes rather than adding
                // to them.
                up.Parts[int.Parse(seg[4])] = ms.ToArray();
                PartsReceived++;
            }
            Reply(ctx, 200, new { partNumber = int.Parse(seg[4]), etag = "e" + seg[4] });
        }
        else if (ctx.Request.HttpMethod == "POST" && seg.Length == 4 && seg[3] == "finish")
        {
            (string Type, string Title, long Size, bool Keep, SortedDictionary<int, byte[]> Parts) up;
            // The upload is removed before the size check, so a refused finish cannot be repeated
            // and the upload must be started again; an unknown token throws and the loop answers
            // 500.
            lock (_uploads) { up = _uploads[seg[2]]; _uploads.Remove(seg[2]); }
            // Joins the parts in part-number order; with a size of 1000 and parts of 512 and 488
            // bytes the total matches and the share is stored.
            var bytes = up.Parts.Values.SelectMany(b => b).ToArray();
            // A part reported done but not received is a bug the real server would hit: refuse it.
            if (bytes.Length != up.Size) { Reply(ctx, 400, new { error = "The upload was incomplete, try again." }); return; }
            lock (Shares) Shares[seg[2]] = (up.Type, up.Title, bytes, who);
            if (up.Keep) lock (Kept) Kept.Add(seg[2]);
            Reply(ctx, 200, new { id = seg[2], url = "https://solvivan.app/s/" + seg[2],
                expires = up.Keep ? null : DateTime.UtcNow.AddDays(30).ToString("o"), kept = up.Keep });
        }
        else if (ctx.Request.HttpMethod == "POST" && seg.Length == 4 && seg[3] == "keep")
        {
            using var body = new StreamReader(ctx.Request.InputStream);
            // Any body containing true turns keeping on; otherwise the share goes back to a 30-day
            // expiry.
            var keep = body.ReadToEnd().Contains("true");
            lock (Kept) { if (keep) Kept.Add(seg[2]); else Kept.Remove(seg[2]); }
            Reply(ctx, 200, new { id = seg[2], url = "https://solvivan.app/s/" + seg[2],
                expires = keep ? null : DateTime.UtcNow.AddDays(30).ToString("o"), kept = keep });
        }
        else if (ctx.Request.HttpMethod == "POST" && seg.Length == 4 && seg[3] == "settings")
        {
            using var r = new StreamReader(ctx.Request.InputStream);
            var body = r.ReadToEnd();
            // Matches only the exact text without spaces, so a body serialized with spaces after
            // the colon passes; accepted bodies are stored raw per token.
            if (body.Contains("\"cta_url\":\"http:"))
            { Reply(ctx, 422, new { error = "links must start with https://" }); return; }
            lock (LinkSettings) LinkSettings[seg[2]] = body;
            Reply(ctx, 200, new { ok = true, nudge_available = new { } });
        }
        else if (ctx.Request.HttpMethod == "POST" && path == "/api/share")
        {
            var type = ctx.Request.ContentType ?? "";
            // Only these five content types are accepted; others get 415 before the body is read.
            if (type is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp" or "video/mp4"))
            { Reply(ctx, 415, new { error = "Solvivan links take pictures (PNG, JPG, GIF, WebP) and MP4 videos." }); return; }
            using var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            var token = Guid.NewGuid().ToString("N")[..10];
            lock (Shares) Shares[token] = (type, Uri.UnescapeDataString(ctx.Request.Headers["X-Title"] ?? ""), ms.ToArray(), who);
            var keep = ctx.Request.Headers["X-Keep"] == "1";
            if (keep) lock (Kept) Kept.Add(token);
            Reply(ctx, 200, new { id = token, url = "https://solvivan.app/s/" + token,
                expires = keep ? null : DateTime.UtcNow.AddDays(30).ToString("o"), kept = keep });
        }
        else if (ctx.Request.HttpMethod == "DELETE" && path.StartsWith("/api/share/"))
        {
            // Takes everything after the prefix as the token, so a path with further segments
            // yields a token that matches no share.
            var t = path["/api/share/".Length..];
            lock (Shares)
            {
                // Only the uploader may remove a share.
                if (Shares.TryGetValue(t, out var owner) && owner.Who != who)
                { Reply(ctx, 403, new { error = "Only the person who shared it can remove it." }); return; }
                // A token with no share still ends in 200, since removing a missing key does
                // nothing.
                Shares.Remove(t);
            }
            Reply(ctx, 200, new { ok = true });
        }
        else Reply(ctx, 404, new { });
    }

    private void Handle(HttpListenerContext ctx)
    {
        // Crash and sign-in capture routes come first and need no apikey or bearer; account and
        // share paths go to their handlers, and everything else falls to the
        // GoTrue/PostgREST-style switch.
        var path = ctx.Request.Url!.AbsolutePath;
        if (path == "/api/crash" && ctx.Request.HttpMethod == "POST")
        {
            // The raw body is recorded as is, and the reply carries a newly made id that is not
            // stored anywhere.
            var id = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (Crashes) Crashes.Add(id);
            Reply(ctx, 200, new { id = Guid.NewGuid().ToString("N")[..10] });
        }
        else if (path.StartsWith("/api/crash/") && path.Contains("/clip/") && ctx.Request.HttpMethod == "PUT")
        {
            using var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            // Clip bytes are appended without the crash id from the path, so tests match them by
            // order.
            lock (CrashClips) CrashClips.Add(ms.ToArray());
            Reply(ctx, 200, new { ok = true });
        }
        else if (path == "/api/signin")
        {
            // The thing under test is what the server is shown to have taken.
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (SignIns) SignIns.Add(body);
            Reply(ctx, 200, new { ok = true });
        }
        else if (path.StartsWith("/api/auth/") || path == "/api/me") HandleAccount(ctx, path);
        else if (path.StartsWith("/api/share")) HandleShare(ctx, path);
        else
        {
        // ---- Supabase, for the legacy tests
        var q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query);
        JsonElement body = default;
        if (ctx.Request.HasEntityBody)
        {
            var raw = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            // An empty body leaves body as default, which S treats as having no properties.
            if (raw.Length > 0) body = JsonSerializer.Deserialize<JsonElement>(raw);
        }
        string S(string n) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(n, out var v)
            ? v.GetString() ?? "" : "";
        // Every route in this section except authorize needs a non-empty apikey header.
        if (path != "/auth/v1/authorize" && (ctx.Request.Headers["apikey"] is not { Length: > 0 }))
        { Reply(ctx, 401, new { message = "no apikey" }); return; }
        var bearer = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        // Resolves the bearer through _access to an email and then to a user; a user removed from
        // Users makes Me return null even while the token is still in _access.
        User? Me() => _access.TryGetValue(bearer, out var em) && Users.TryGetValue(em, out var u) ? u : null;

        switch (path)
        {
            case "/auth/v1/authorize":
                var code = Guid.NewGuid().ToString("N");
                // Authorize always signs in the same fixed Google test user and stores the
                // caller's PKCE challenge with the new code.
                Ensure("test.person@gmail.com", "Test", "Person", "google");
                _codes[code] = ("test.person@gmail.com", q["code_challenge"]!);
                // The code is appended with &, so redirect_to is expected to already carry a query
                // string.
                ctx.Response.Redirect(q["redirect_to"] + "&code=" + code);
                ctx.Response.Close();
                break;

            case "/auth/v1/otp":
                var email = S("email");
                var otpcode = Guid.NewGuid().ToString("N");
                // The upper bound is exclusive, so codes run from 100000 to 999998.
                var six = Random.Shared.Next(100000, 999999).ToString();
                _otp[email] = (six, S("code_challenge"), q["redirect_to"]!);
                // The emailed link's code is stored like an authorize code, so it can be exchanged
                // through the PKCE grant independently of the six-digit code.
                _codes[otpcode] = (email, S("code_challenge"));
                LastEmail = (email, q["redirect_to"] + "&code=" + otpcode, six);
                Reply(ctx, 200, new { });
                break;

            case "/auth/v1/verify":
                var pend = S("email");
                if (!_otp.TryGetValue(pend, out var e) || e.code != S("token"))
                { Reply(ctx, 403, new { message = "Token has expired or is invalid" }); break; }
                _otp.Remove(pend);
                Reply(ctx, 200, Session(Ensure(pend, "", "", "email")));
                break;

            case "/auth/v1/token":
                // Three grants share this path: id_token and pkce are selected by the query, and
                // any other grant_type is treated as a refresh.
                if (q["grant_type"] == "id_token")
                {
                    var idEmail = Clip.Setup.MicrosoftSignIn.EmailIn(S("id_token"));
                    if (S("provider") != "azure" || idEmail is null)
                    { Reply(ctx, 400, new { message = "invalid_grant" }); break; }
                    IdTokenSignIns++;
                    Reply(ctx, 200, Session(Ensure(idEmail, "", "", "azure")));
                    break;
                }
                if (q["grant_type"] == "pkce")
                {
                    // Remove consumes the code before the verifier is checked, so a wrong verifier
                    // also uses up the code.
                    if (!_codes.Remove(S("auth_code"), out var pk) || !PkceOk(S("code_verifier"), pk.challenge))
                    { Reply(ctx, 400, new { message = "invalid_grant" }); break; }
                    Reply(ctx, 200, Session(Ensure(pk.email, "", "", "email")));
                    break;
                }
                // The old refresh token is consumed and a new pair issued, so replaying a refresh
                // token gets invalid_grant.
                if (!_refresh.Remove(S("refresh_token"), out var rem) || !Users.TryGetValue(rem, out var ru))
                { Reply(ctx, 400, new { message = "invalid_grant" }); break; }
                Reply(ctx, 200, Session(ru));
                break;

            case "/auth/v1/logout":
                // The server's memory of a session, not just the button: without this, "sign out
                // everywhere" would be a promise the other devices were then free to break.
                if (Me() is { } lo)
                    foreach (var t in _refresh.Where(kv => kv.Value == lo.Email).Select(kv => kv.Key).ToList())
                        _refresh.Remove(t);
                // Counts a logout and answers 204 even when the bearer matched no session.
                Logouts++;
                Reply(ctx, 204, null);
                break;

            case "/rest/v1/rpc/my_profile":
                if (Me() is not { } me) { Reply(ctx, 401, new { message = "JWT expired" }); break; }
                Reply(ctx, 200, Profile(me));
                break;

            case "/rest/v1/rpc/confirm_profile":
                if (Me() is not { } cp) { Reply(ctx, 401, new { }); break; }
                cp.First = S("first_name"); cp.Last = S("last_name");
                // Setting ConfirmedAt to now makes needs_confirmation false in the returned
                // profile.
                cp.ConfirmedAt = DateTime.UtcNow;
                Reply(ctx, 200, Profile(cp));
                break;

            case "/rest/v1/rpc/submit_crash":
                if (Me() is null) { Reply(ctx, 401, new { }); break; }
                // The raw JSON body is recorded, or an empty string when there was none.
                lock (Crashes) Crashes.Add(body.ValueKind == JsonValueKind.Undefined ? "" : body.GetRawText());
                // PostgREST returns no content for a void function.
                Reply(ctx, 204, null);
                break;

            case "/rest/v1/rpc/delete_my_account":
                if (Me() is not { } dm) { Reply(ctx, 401, new { }); break; }
                // Refresh tokens for the account are removed too; its access tokens stay in
                // _access but no longer resolve to a user.
                Users.Remove(dm.Email);
                foreach (var t in _refresh.Where(kv => kv.Value == dm.Email).Select(kv => kv.Key).ToList())
                    _refresh.Remove(t);
                Reply(ctx, 204, null);
                break;

            default:
                Reply(ctx, 404, new { });
                break;
        }
        }
    }

    /// <summary>
    /// Unlike EndSessions this leaves _expires and refresh tokens alone, so a client can recover
    /// through the refresh grant.
    /// </summary>
    public void ExpireAccessTokens() => _access.Clear();
}
