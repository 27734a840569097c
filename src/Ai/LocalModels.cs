using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Clip.Library;

namespace Clip.Ai;

// Pick a speech model to download, then fetch the FILE YOU CHOSE (not a
// fixed 150 MB one) with resume (HTTP Range → .part), a progress
// callback for the speech model, and a local VAD model, into the app's
// models folder.
//
// When the selected model isn't installed but others are, the largest
// installed one is used instead. Setup and Model settings can fetch more
// models later on. The VAD (ggml-silero-v5.1.2) doesn't scale with the
// speech model and always needs the one copy.
public static class LocalModels
{
    // Override with env CLIP_MODEL_MIRROR, e.g. a self-hosted mirror.
    public static string HubBase { get; set; } =
        Environment.GetEnvironmentVariable("CLIP_MODEL_MIRROR") ?? "https://huggingface.co";

    const string WhisperRepo = "ggerganov/whisper.cpp";
    const string VadRepo     = "ggml-org/whisper-vad";
    const string VadFile     = "ggml-silero-v5.1.2.bin";

    // A speech model that Setup and Model settings can download.
    public sealed record SpeechModel(string Id, string File, string Name, int SizeMb, string Note);

    /// <summary>
    /// Order matters: Model() falls back to index 1 (Base), and Usable walks this array backwards
    /// to find the largest install, so keep it sorted smallest to largest.
    /// </summary>
    public static readonly SpeechModel[] SpeechModels =
    [
        new("tiny", "ggml-tiny.bin", "Tiny", 78, "fastest, rough"),
        new("base", "ggml-base.bin", "Base", 148, "fast, good for clear speech"),
        new("small", "ggml-small.bin", "Small", 488, "more accurate, a little slower"),
        new("turbo", "ggml-large-v3-turbo-q5_0.bin", "Large v3 Turbo", 574, "most accurate; best on a fast PC"),
    ];

    // Test hook: a redirected root, so lookup can run against a temp
    // folder.
    public static string RootOverride { get; set; }

    public static string Root => RootOverride ?? ModelsDir();

    /// <summary>
    /// No per-request timeout, so a slow multi-hundred-MB stream is never cut off; only the
    /// caller's token stops a download.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // Where models live: "models" under the app's data folder. Older
    // builds kept them in the local profile; when only that older folder
    // exists it stays in use, so nothing has to be re-downloaded.
    static string ModelsDir()
    {
        var roaming = Path.Combine(AppPaths.DataDir, "models");
        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Clip", "models");
        // The new folder wins when it exists, and also when neither exists, so fresh installs land
        // there.
        if (Directory.Exists(roaming) || !Directory.Exists(legacy)) return roaming;
        return legacy;
    }

    // The model with this Id, or Base when the id is unknown (a
    // hand-edited settings.json can hold anything).
    public static SpeechModel Model(string id)
        => SpeechModels.FirstOrDefault(m => m.Id == id) ?? SpeechModels[1];

    public static string PathOf(SpeechModel m)
    {
        // An existing whisper-base/ install counts as complete once its
        // verified marker is present, so the base choice doesn't
        // re-download.
        var legacy = Path.Combine(Root, "whisper-base", "ggml-base.bin");
        return m.Id == "base" && File.Exists(legacy) && File.Exists(legacy + ".complete")
            ? legacy
            : Path.Combine(Root, "whisper", m.File);
    }
    public static bool Installed(SpeechModel m)
        => File.Exists(PathOf(m)) && File.Exists(PathOf(m) + ".complete");

    public static SpeechModel Selected => Model(AiSettings.Load().SpeechModel);

    // The one speech model to transcribe with: the user's pick when it's
    // there, else the largest install. Null when nothing installed.
    public static SpeechModel Usable =>
        Installed(Selected)
            ? Selected
            : Enumerable.Reverse(SpeechModels).FirstOrDefault(Installed);

    /// <summary>
    /// With nothing installed this is the selected model's path, which is where its download will
    /// land.
    /// </summary>
    public static string WhisperPath => PathOf(Usable ?? Selected);
    public static bool WhisperInstalled => Usable != null;

    public static string VadPath => Path.Combine(Root, "vad", VadFile);
    public static bool VadInstalled => File.Exists(VadPath) && File.Exists(VadPath + ".complete");

    // The current install attempt, so UI can await it.
    public static Task? Installing { get; private set; }

    // The id of the model behind Installing.
    public static string? InstallingModel { get; private set; }

    // Raised through Progress<T>, so handlers run on the context that
    // started the install.
    public static event Action<Progress>? InstallProgress;

    // One-shot install for UI (Setup / pickers): run in background,
    // surface progress to those handlers. Fetches the chosen speech
    // model + VAD.
    public static Task StartWhisperInstall(string? modelId = null)
    {
        var wanted = modelId == null ? Selected : Model(modelId);
        // A second request for the model that is already downloading
        // joins that task instead of starting another download.
        if (Installing is { IsCompleted: false } && InstallingModel == wanted.Id)
            return Installing;
        InstallingModel = wanted.Id;
        // Progress<T> captures the current synchronization context here, so call this from the UI
        // thread for handlers to run there.
        var progress = new Progress<Progress>(p => InstallProgress?.Invoke(p));
        // Uses CancellationToken.None, so this install can't be cancelled. A request for a
        // different model replaces Installing and waits for the earlier task before it downloads.
        return Installing = InstallAfterAsync(Installing, wanted, progress);
    }

    // Runs one install after the previous one ends, so no two write the same .part files.
    static async Task InstallAfterAsync(Task? previous, SpeechModel m, IProgress<Progress> progress)
    {
        if (previous != null)
            try { await previous; } catch { }
        await InstallAsync(m, progress, CancellationToken.None);
    }

    // True until the selected model AND the VAD are both installed.
    public static bool NeedsDownload => !Installed(Selected) || !VadInstalled;

    public static Task InstallWhisperAsync(IProgress<Progress>? progress, CancellationToken ct)
        => InstallAsync(Selected, progress, ct);

    public static async Task InstallAsync(SpeechModel m, IProgress<Progress>? progress, CancellationToken ct)
    {
        // VAD first so it shows up even if the larger download dies.
        if (!VadInstalled)
            await DownloadAsync(VadRepo, VadFile, VadPath, null, ct);
        // Installed needs the marker, so a full-length file without one is fetched again.
        if (!Installed(m))
            await DownloadAsync(WhisperRepo, m.File, PathOf(m), progress, ct);
    }

    /// <summary>
    /// Property names match the hub's JSON keys as written, because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    sealed record HfEntry(string type, string path, long size, HfLfs? lfs);
    sealed record HfLfs(string oid, long size);

    // Resume-friendly downloader: looks up the file's size + LFS sha256
    // (so the fetch gets a real byte count for the progress bar), then
    // pulls into .part resuming via Range, validates (when present)
    // sha256, and moves the result into place.
    static async Task DownloadAsync(string repo, string file, string dest,
                                    IProgress<Progress>? progress, CancellationToken ct)
    {
        var listJson = await Http.GetStringAsync($"{HubBase}/api/models/{repo}/tree/main", ct);
        var entries = JsonSerializer.Deserialize<List<HfEntry>>(listJson)!;
        // Throws InvalidOperationException when the file isn't in the listing.
        var entry = entries.First(x => x.path == file);
        var size  = entry.lfs?.size ?? entry.size;
        // Only LFS entries carry a hash; other files skip verification.
        var sha   = entry.lfs?.oid;

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var part = dest + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part longer than the expected size can't be resumed, so it starts over.
        if (have > size) { File.Delete(part); have = 0; }

        for (int attempt = 0; have < size; attempt++)
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{HubBase}/{repo}/resolve/main/{file}");
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // The server ignored the Range request and sent the whole file with 200, so the
                // .part is truncated and rewritten from byte 0.
                if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    have = 0;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                                    FileAccess.Write, FileShare.None, 1024 * 1024);
                var buf = new byte[1024 * 1024];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    have += n;
                    progress?.Report(new Progress(have, size));
                }
            }
            catch (Exception) when (attempt < 5 && !ct.IsCancellationRequested)
            {
                // Back-off doubles: 2, 4, 8, 16, then 32 seconds.
                await Task.Delay(TimeSpan.FromSeconds(2 << attempt), ct);
                // Resume from what actually reached disk, not from the running counter.
                have = File.Exists(part) ? new FileInfo(part).Length : 0;
            }

        if (sha != null)
        {
            await using var fs = File.OpenRead(part);
            var got = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
            if (!got.Equals(sha, StringComparison.OrdinalIgnoreCase))
            {
                // A corrupt .part is dropped so the retry starts clean.
                fs.Close();
                File.Delete(part);
                throw new InvalidDataException($"{file} failed verification (SHA-256 mismatch). Please retry.");
            }
        }
        // overwrite replaces any leftover file at dest that never got its marker.
        File.Move(part, dest, overwrite: true);
        // Completion marker: a file at its full length isn't proof it
        // was verified, since interruptions cut mid-flight too. Nothing
        // says "installed" without this.
        File.WriteAllText(dest + ".complete", DateTime.UtcNow.ToString("o"));
    }

    public sealed record Progress(long Done, long Total);
}
