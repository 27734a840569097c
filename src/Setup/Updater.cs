using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Clip.Ai;
using Clip.Capture;

namespace Clip.Setup;

/// <summary>Checks the publisher's update server and hands over to the new
/// version. The manifest is signed (<see cref="UpdateSigning"/>); an update
/// that doesn't verify is ignored. The default update location comes from
/// <c>Cloud.UpdatesUrl</c>.</summary>
public static class Updater
{
    /// <summary>
    /// Url may be absent from the manifest; CheckAsync then builds it from the download location
    /// and File.
    /// </summary>
    public sealed record UpdateInfo(string Version, string File, string Sha256, string Notes, string Url)
    {
        /// <summary>"update"/"remove" (defaults to "update"). When
        /// the publisher retires Solvivan the served manifest is a remove notice.</summary>
        public string Action { get; init; } = "update";

        /// <summary>
        /// Any Action other than "remove", in any letter case, counts as an update.
        /// </summary>
        public bool IsRemove => Action.Equals("remove", StringComparison.OrdinalIgnoreCase);

        /// <summary>Percentage of PCs this version is offered to
        /// (0-100). Only PCs whose stable bucket falls inside this take it;
        /// roll it up gradually so one bad build can't reach everyone.</summary>
        public int Rollout { get; init; } = 100;

        /// <summary>Shown with <c>remove</c>: why the version was retired</summary>
        public string? Message { get; init; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Why the last check/apply failed (shown in Settings > Updates).</summary>
    public static string LastProblem { get; private set; } = "";

    /// <summary>Ask for an update. With no server argument, the publisher's
    /// update location (<c>Cloud.UpdatesUrl</c>) is used; otherwise the base URL
    /// of a self-hosted server. Null when up to date or on any failure.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string? server = null)
    {
        LastProblem = "";
        string files, manifest;
        if (string.IsNullOrWhiteSpace(server))
        {
            files = Cloud.UpdatesUrl;
            manifest = files + "/update.json";
        }
        else
        {
            // self-hosted: the server argument is the base URL
            server = server.TrimEnd('/');
            manifest = server + "/api/update";
            files = server + "/updates";
        }
        // A network failure throws from here instead of returning null; callers catch it.
        using var resp = await Http.GetAsync(manifest);
        if (!resp.IsSuccessStatusCode) { LastProblem = $"server said {(int)resp.StatusCode}"; return null; }
        var u = Parse(await resp.Content.ReadAsStringAsync());
        if (u is null) return null;
        // a remove notice applies whatever version this PC runs; an update applies only if it's newer
        if (!u.IsRemove && (!Version.TryParse(u.Version, out var v) || v <= Installer.CurrentVersion))
        { LastProblem = "up to date"; return null; }
        // phased rollout: a PC stays on the old version until this
        // reaches its slot, so a bad build gets its damage capped.
        if (!InRollout(u.Rollout))
        { LastProblem = $"not in this {u.Rollout}% rollout yet"; return null; }
        // A Url in the signed manifest wins. Otherwise the file name is escaped, so "Solvivan
        // 2.zip" is fetched as "Solvivan%202.zip".
        if (u.IsRemove && u.File is null) return u;
        return u with { Url = u.Url ?? $"{files}/{Uri.EscapeDataString(u.File)}" };
    }

    /// <summary>Verify the signed envelope and read the manifest. Any edit to
    /// the manifest — by a third party, the server, or an attacker on the
    /// network — breaks the signature and the update is ignored.</summary>
    public static UpdateInfo? Parse(string signedJson)
    {
        // Bad JSON, bad base64, a missing string or a failed deserialize all end here as null with
        // a reason.
        try
        {
            using var doc = JsonDocument.Parse(signedJson);
            if (!doc.RootElement.TryGetProperty("manifest", out var m) ||
                !doc.RootElement.TryGetProperty("signature", out var s))
            { LastProblem = "update isn't signed: ignored"; return null; }   // unsigned = refused
            // The signature covers these exact decoded bytes, and the same bytes are deserialized.
            var manifest = Convert.FromBase64String(m.GetString()!);
            if (!UpdateSigning.Verify(manifest, Convert.FromBase64String(s.GetString()!)))
            { LastProblem = "update signature doesn't match Solvivan's key, ignored"; return null; }
            return JsonSerializer.Deserialize<UpdateInfo>(manifest, Json);
        }
        catch (Exception ex)
        {
            LastProblem = "unreadable update: " + ex.Message;
            return null;
        }
    }

    /// <summary>This PC's stable staged-rollout bucket, 0-99: a hash of the
    /// device id, so a PC won't flip-flop between checks and a rollout to 10%
    /// reaches every 10th <em>PC</em>, not every 10th poll.</summary>
    public static int Bucket
    {
        get
        {
            var s = AiSettings.Load();          // holds the device id
            // Created and saved on first use, so the bucket stays the same across checks and
            // restarts.
            if (string.IsNullOrEmpty(s.DeviceId)) { s.DeviceId = Guid.NewGuid().ToString("N"); s.Save(); }
            // The first four hash bytes as a uint, modulo 100: if they read as 3,000,000,007, the
            // bucket is 7.
            return (int)(BitConverter.ToUInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.DeviceId)), 0) % 100);
        }
    }

    /// <summary>
    /// At 100 or more the bucket is never computed. At 0 or below no PC qualifies. At 10, buckets
    /// 0-9 take it.
    /// </summary>
    private static bool InRollout(int percent) => percent >= 100 || Bucket < Math.Max(0, percent);

    /// <summary>Downloads and verifies an update; returns the extracted directory.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo u, IProgress<double>? progress = null)
    {
        // FixApplyArgs tests for this same folder name, so the two must change together.
        var tmpDir = Path.Combine(Path.GetTempPath(), "Solvivan-update");
        var staging = Path.Combine(tmpDir, u.Version);
        // Cleared because extracting onto existing files throws.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // The zip sits beside the staging folder, not in it, so it isn't copied into the install.
        var zip = Path.Combine(tmpDir, $"Solvivan-{u.Version}.zip");
        // Completing on headers streams the package to disk instead of holding it in memory.
        using (var resp = await Http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(zip);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        // verify the checksum
        await using (var f = File.OpenRead(zip))
        {
            // Hashed after the write stream has closed, so every byte is on disk.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(f)).ToLowerInvariant();
            // On a mismatch nothing is extracted and the staging folder stays empty.
            if (!hash.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update download is damaged (checksum mismatch). Nothing was changed.");
        }

        System.IO.Compression.ZipFile.ExtractToDirectory(zip, staging);
        return staging;
    }

    /// <summary>Where the replaced version is kept. Rollback relies on this:
    /// without it there is nothing to restore from.</summary>
    public static string PreviousVersionDir =>
        Path.Combine(Library.AppPaths.DataDir, "previous-version");

    /// <summary>
    /// Apply a staged update and relaunch. The current process quits when
    /// called; the helper copies files once it exits.
    /// </summary>
    public static void ApplyOnExit(string staging, string? restartArgs = "")
    {
        var target = Installer.UpdateTarget;

        // arguments as one string, with the destination quoted; the helper
        // launches the new version with <paramref name="restartArgs"/>,
        // or doesn't relaunch when it is null
        var args =
            $"--apply-update \"{target}\" {Environment.ProcessId}" +
            (restartArgs == null ? " --no-restart" : " --restart-args \"" + restartArgs + "\"");
        // The helper is the new build's own exe, run from staging. Apply copies from its own
        // folder by default.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(staging, "Solvivan.exe"), args)
        { UseShellExecute = false });
    }

    // The updater helper is spawned with ProcessStartInfo.Arguments. An old
    // saved auto-apply command could pass the destination as one quoted argv
    // item; straighten that out before applying arguments.
    public static string[] FixApplyArgs(string[] args)
    {
        // A target ending in a backslash escapes its closing quote, so the rest arrives as one
        // item. For example, `C:\App" 1234 --no-restart` splits into `C:\App`, `1234` and
        // `--no-restart`.
        if (args.Length == 2 && args[1].Contains('"'))
        {
            int q = args[1].IndexOf('"');
            var rest = args[1][(q + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            args = [args[0], args[1][..q], .. rest];
        }
        else args = (string[])args.Clone();
        args[1] = args[1].TrimEnd('\\');
        // Helper runs pointed at the staging folder should still update
        // the installed copy.
        if (args[1].StartsWith(Path.Combine(Path.GetTempPath(), "Solvivan-update"), StringComparison.OrdinalIgnoreCase) &&
            Installer.IsInstalled)
            args[1] = Installer.InstallDir;
        return args;
    }

    /// <summary>Event the new Solvivan signals once it has started healthily;
    /// the helper waits on it.</summary>
    public const string HealthyEvent = @"Local\Clip.UpdateHealthy";

    /// <summary>Replaces the launch of the new version (returns whether it came up healthy).</summary>
    internal static Func<string, string, bool>? LaunchHook;

    internal static TimeSpan HealthTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Helper-process body (<c>--apply-update &lt;dir&gt; &lt;pid&gt; &lt;args&gt;</c>):
    /// waits for the old process to exit, overwrites the install
    /// copy, launches the new version. <paramref name="sourceDir"/> is the
    /// already-extracted update, defaults to this folder (the staging dir).
    /// </summary>
    /// <param name="restart">False relaunches in the background to verify the update</param>
    public static int Apply(string target, int pid, string restartArgs, bool restart,
                            string? backupDir = null, string? sourceDir = null)
    {
        // After 30 seconds the copy goes ahead anyway, and Retry waits out files that are still
        // locked. A pid of 0 skips the wait.
        try { if (pid > 0) System.Diagnostics.Process.GetProcessById(pid).WaitForExit(30000); }
        catch { /* process already gone */ }

        var source = Path.GetFullPath(sourceDir ?? AppContext.BaseDirectory);

        // keep the running version before it's overwritten, so a failed start can be rolled back.
        // Best-effort: a failed backup must never block the update itself.
        var backup = backupDir ?? PreviousVersionDir;
        // A failed backup is deleted, so rollback and RemoveStale never work from a partial copy.
        bool backedUp;
        try
        {
            // An old backup is removed first so its files don't mix into this one.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            CopyTree(target, backup);
            backedUp = true;
        }
        catch { backedUp = false; try { Directory.Delete(backup, true); } catch { } }

        // copy the new version over the install folder, whatever it already holds
        if (!Retry(() => { CopyTree(source, target); if (backedUp) RemoveStale(source, target, backup); }))
        {
            // put the old version back rather than leaving a half-copied install; a file that
            // won't copy is the locked one, which was never overwritten
            if (backedUp)
            {
                foreach (var f in Directory.EnumerateFiles(backup, "*", SearchOption.AllDirectories))
                    try { File.Copy(f, Path.Combine(target, Path.GetRelativePath(backup, f)), true); } catch { }
                RemoveStale(backup, target, backup);
            }
            return 1;
        }

        var exe = Path.Combine(target, "Solvivan.exe");
        // With restart true, "--background --show-bar" becomes "--background --show-bar
        // --updated". Empty args give just "--updated".
        var args = ((restart ? restartArgs ?? "" : "--background --verify-update") + " --updated").Trim();

        // Wait as long as the new version needs to say it started healthily.
        if (LaunchHook is not null ? LaunchHook(exe, args) : StartAndWait(exe, args)) return 0;

        // the new version died before signalling healthy, so put the old one back rather
        // than leaving a build that can't start, and leave a marker saying so.
        if (backedUp && Retry(() => { CopyTree(backup, target); RemoveStale(backup, target, backup); }))
        {
            try { File.WriteAllText(Path.Combine(Library.AppPaths.DataDir, "update-rolled-back.txt"),
                                    DateTime.Now.ToString("o")); } catch { }
            if (restart && LaunchHook is null)         // don't leave it closed on "Install now"
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, restartArgs ?? "") { UseShellExecute = false }); } catch { }
        }
        // 4 means the new build failed to start, whether or not the old one was put back. 1 means
        // the copy never completed.
        return 4;
    }

    /// <summary>Launch the new Solvivan and wait (up to <see cref="HealthTimeout"/>) for it to
    /// signal healthy. Returns false when it can't start, dies first, or never signals;
    /// then the old version should be put back.</summary>
    private static bool StartAndWait(string exe, string args)
    {
        // A named event is shared by every process in the session that opens it. Reset clears a
        // signal left by an earlier launch.
        using var healthy = new EventWaitHandle(false, EventResetMode.ManualReset, HealthyEvent);
        healthy.Reset();
        System.Diagnostics.Process? child = null;
        try { child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false }); }
        catch { }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool ok = false;
        while (sw.Elapsed < HealthTimeout && child != null)
        {
            if (healthy.WaitOne(250)) { ok = true; break; }     // it signalled: keep it
            // An exited child counts only with exit code 0 and the event set, which covers a child
            // that signals and exits between polls.
            if (child.HasExited) { ok = child.ExitCode == 0 && healthy.WaitOne(0); break; }
        }
        // A child still running at the timeout is killed, so the rollback can overwrite its files.
        if (!ok) { try { if (child != null && !child.HasExited) child.Kill(entireProcessTree: true); } catch { } }
        return ok;
    }

    /// <summary>Run an IO step, retrying while the old process is still shutting down
    /// and holding its DLLs (which is the normal case, not an error).</summary>
    private static bool Retry(Action a)
    {
        // Ten tries a second apart give locks about ten seconds to clear.
        for (int i = 0; i < 10; i++)
        {
            try { a(); return true; }
            catch (IOException) { Thread.Sleep(1000); }          // file locked: wait and retry
            catch (UnauthorizedAccessException) { Thread.Sleep(1000); }
        }
        return false;
    }

    /// <summary>
    /// Overwrites and adds but never deletes; files the source lacks remain, which RemoveStale
    /// handles.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, overwrite: true);
        }
    }

    /// <summary>Removes files from a previous version that the new one doesn't ship.</summary>
    private static void RemoveStale(string source, string target, string backup)
    {
        // without a backup, deleting files couldn't be undone
        if (!Directory.Exists(backup)) return;
        foreach (var f in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).ToList())
        {
            var rel = Path.GetRelativePath(target, f);
            // models are downloaded separately, so leave them alone
            if (rel.StartsWith("models", StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(Path.Combine(source, rel)))
                try { File.Delete(f); } catch { }
        }
    }
}
