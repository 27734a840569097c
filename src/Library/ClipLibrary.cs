using Clip.Model;
using Microsoft.Data.Sqlite;

namespace Clip.Library;

/// <summary>
/// One searchable row per capture. FTS5 makes a pile of screenshots feel like
/// a library — type "dashboard error UAT" and the right shot floats up.
/// </summary>
public sealed class ClipLibrary : IDisposable
{
    private readonly SqliteConnection _db;

    public ClipLibrary(string? dbPath = null)
    {
        dbPath ??= AppPaths.DbPath;
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _db = new SqliteConnection($"Data Source={dbPath}");
        _db.Open();
        // WAL lets readers keep working while a write is in progress. captures_fts is an
        // external-content FTS5 table over captures, so these three triggers are the only thing
        // that keeps it in step. Each 'delete' must pass the exact old column values, or the index
        // keeps stale tokens.
        Exec("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS captures(
              id TEXT PRIMARY KEY, path TEXT NOT NULL UNIQUE, captured_at TEXT NOT NULL,
              title TEXT, app TEXT, window TEXT, url TEXT, tags TEXT, caption TEXT, ocr TEXT, entities TEXT);
            CREATE VIRTUAL TABLE IF NOT EXISTS captures_fts USING fts5(
              title, app, window, url, tags, caption, ocr, entities,
              content='captures', content_rowid='rowid', tokenize='unicode61 remove_diacritics 2');
            CREATE TRIGGER IF NOT EXISTS captures_ai AFTER INSERT ON captures BEGIN
              INSERT INTO captures_fts(rowid,title,app,window,url,tags,caption,ocr,entities)
              VALUES (new.rowid,new.title,new.app,new.window,new.url,new.tags,new.caption,new.ocr,new.entities); END;
            CREATE TRIGGER IF NOT EXISTS captures_ad AFTER DELETE ON captures BEGIN
              INSERT INTO captures_fts(captures_fts,rowid,title,app,window,url,tags,caption,ocr,entities)
              VALUES ('delete',old.rowid,old.title,old.app,old.window,old.url,old.tags,old.caption,old.ocr,old.entities); END;
            CREATE TRIGGER IF NOT EXISTS captures_au AFTER UPDATE ON captures BEGIN
              INSERT INTO captures_fts(captures_fts,rowid,title,app,window,url,tags,caption,ocr,entities)
              VALUES ('delete',old.rowid,old.title,old.app,old.window,old.url,old.tags,old.caption,old.ocr,old.entities);
              INSERT INTO captures_fts(rowid,title,app,window,url,tags,caption,ocr,entities)
              VALUES (new.rowid,new.title,new.app,new.window,new.url,new.tags,new.caption,new.ocr,new.entities); END;
            CREATE TABLE IF NOT EXISTS shares(
              id INTEGER PRIMARY KEY, capture_id TEXT, destination TEXT, target TEXT, shared_at TEXT);
            """);
        // Video support: a kind column (migration is cheap/idempotent).
        try { Exec("ALTER TABLE captures ADD COLUMN kind TEXT NOT NULL DEFAULT 'image';"); }
        catch (SqliteException) { /* already there */ }
    }

    /// <summary>Record (or update) a video/gif that lives outside the .clip world.</summary>
    public void UpsertMedia(MediaEntry m)
    {
        // path is UNIQUE, so any row holding this path under another id must go first. Otherwise
        // the insert below fails on the path constraint instead of reaching the id upsert.
        using (var del = _db.CreateCommand())
        {
            del.CommandText = "DELETE FROM captures WHERE path=$p AND id<>$id";
            del.Parameters.AddWithValue("$p", m.Path);
            del.Parameters.AddWithValue("$id", m.Id);
            del.ExecuteNonQuery();
        }
        using var cmd = _db.CreateCommand();
        // On conflict only path, title, tags and caption are refreshed. captured_at, app and kind
        // keep their first values, and ocr set by SetMediaText survives.
        cmd.CommandText =
            """
            INSERT INTO captures(id,path,captured_at,title,app,window,url,tags,caption,ocr,entities,kind)
            VALUES($id,$path,$at,$title,$app,'',NULL,$tags,$caption,'','',$kind)
            ON CONFLICT(id) DO UPDATE SET path=$path,title=$title,tags=$tags,caption=$caption;
            """;
        cmd.Parameters.AddWithValue("$id", m.Id);
        cmd.Parameters.AddWithValue("$path", m.Path);
        cmd.Parameters.AddWithValue("$at", m.CapturedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$title", m.Title);
        cmd.Parameters.AddWithValue("$app", m.App);
        cmd.Parameters.AddWithValue("$tags", m.Tags);
        cmd.Parameters.AddWithValue("$caption", m.Caption);
        cmd.Parameters.AddWithValue("$kind", m.Kind);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Attach recognized speech/text (with a starting caption) to a capture.</summary>
    public void SetMediaText(string path, string text)
    {
        using var cmd = _db.CreateCommand();
        // The caption is seeded only while it is the empty string, so a caption already set is
        // never overwritten.
        cmd.CommandText = "UPDATE captures SET ocr=$t, caption=CASE WHEN caption='' THEN $c ELSE caption END WHERE path=$p";
        cmd.Parameters.AddWithValue("$t", text);
        // A 200-character text gives a 161-character caption: the first 160 characters plus "…".
        cmd.Parameters.AddWithValue("$c", text.Length > 160 ? text[..160] + "…" : text);
        cmd.Parameters.AddWithValue("$p", path);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Rename a capture without touching where the file lives.</summary>
    public void SetMediaTitle(string path, string title)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "UPDATE captures SET title=$t WHERE path=$p";
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$p", path);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Point a capture's row at the place its file moved to; id, details and shares stay.</summary>
    public void MovePath(string from, string to)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM captures WHERE path=$to; UPDATE captures SET path=$to WHERE path=$p";   // a row left at the target has no file
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$p", from);
        cmd.ExecuteNonQuery();
    }

    public void LogShare(string captureId, string destination, string target)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO shares(capture_id,destination,target,shared_at) VALUES($c,$d,$t,$at)";
        cmd.Parameters.AddWithValue("$c", captureId);
        cmd.Parameters.AddWithValue("$d", destination);
        cmd.Parameters.AddWithValue("$t", target);
        cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Most recent sends, newest first: (when, destination, target, what).</summary>
    public List<(DateTime At, string Destination, string Target, string Title)> ShareHistory(int limit = 200)
    {
        using var cmd = _db.CreateCommand();
        // shared_at is written with the "o" round-trip format, so sorting the text keeps time
        // order among rows with the same UTC offset. The LEFT JOIN keeps shares whose capture row
        // has been removed.
        cmd.CommandText = "SELECT s.shared_at, s.destination, s.target, COALESCE(c.title,'(deleted)') FROM shares s\n"
            + "LEFT JOIN captures c ON c.id = s.capture_id ORDER BY s.shared_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<(DateTime, string, string, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((DateTime.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>
    /// Domains seen in captures, most frequent first.
    /// </summary>
    public List<string> Sites()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT url FROM captures WHERE url IS NOT NULL AND url <> ''";
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Values that are not absolute URLs are skipped, not counted.
            if (Uri.TryCreate(r.GetString(0), UriKind.Absolute, out var u) && u.Host.Length > 0)
            {
                var h = u.Host.StartsWith("www.") ? u.Host[4..] : u.Host;
                counts[h] = counts.GetValueOrDefault(h) + 1;
            }
        }
        // Only the 20 most frequent hosts are returned. Hosts with equal counts come back in no
        // defined order.
        return counts.OrderByDescending(kv => kv.Value).Take(20).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Tags across every capture, most used first.
    /// </summary>
    public List<string> Tags()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT tags FROM captures WHERE tags IS NOT NULL AND tags <> ''";
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                foreach (var t in r.GetString(0).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    counts[t.ToLowerInvariant()] = counts.GetValueOrDefault(t.ToLowerInvariant()) + 1;

        // The top 30 only, matching the limit in Apps.
        return counts.OrderByDescending(kv => kv.Value).Take(30).Select(kv => kv.Key).ToList();
    }

    /// <summary>Distinct source apps, most frequent first — for the app filter chips.</summary>
    public List<string> Apps()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT app, COUNT(*) FROM captures WHERE app <> '' GROUP BY app ORDER BY COUNT(*) DESC LIMIT 30";
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    public void Upsert(ClipDocument doc)
    {
        var path = doc.FilePath;
        // The delete runs only when there is a path. The insert below throws when FilePath is
        // null, so an unsaved document is never indexed.
        if (path is not null)
        {
            // A project replaces any other entry of the same file.
            using (var del = _db.CreateCommand())
            {
                del.CommandText = "DELETE FROM captures WHERE path=$p AND id<>$id";
                del.Parameters.AddWithValue("$p", path);
                del.Parameters.AddWithValue("$id", doc.Id.ToString("N"));
                del.ExecuteNonQuery();
            }
        }

        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO captures(id,path,captured_at,title,app,window,url,tags,caption,ocr,entities)
            VALUES($id,$path,$at,$title,$app,$window,$url,$tags,$caption,$ocr,$entities)
            ON CONFLICT(id) DO UPDATE SET path=$path,title=$title,app=$app,window=$window,url=$url,
              tags=$tags,caption=$caption,ocr=$ocr,entities=$entities;
            """;
        var m = doc.Meta;
        // Ids are stored as 32 hex digits without hyphens ("N"), matching the ids used by SyncFile
        // and UpsertMedia.
        cmd.Parameters.AddWithValue("$id", doc.Id.ToString("N"));
        cmd.Parameters.AddWithValue("$path", doc.FilePath ?? throw new InvalidOperationException("Save the document first"));
        cmd.Parameters.AddWithValue("$at", m.CapturedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$title", doc.DisplayTitle);
        cmd.Parameters.AddWithValue("$app", m.App);
        cmd.Parameters.AddWithValue("$window", m.WindowTitle);
        cmd.Parameters.AddWithValue("$url", (object?)m.Url ?? DBNull.Value);
        // Tags are joined with ", ". Search and Tags rely on this separator.
        cmd.Parameters.AddWithValue("$tags", string.Join(", ", m.Tags));
        cmd.Parameters.AddWithValue("$caption", m.Ai.Caption ?? "");
        cmd.Parameters.AddWithValue("$ocr", m.OcrText);
        cmd.Parameters.AddWithValue("$entities", string.Join(", ", m.Ai.Entities));
        cmd.ExecuteNonQuery();
    }

    public void Remove(string id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM captures WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Search. Each word of the query is an FTS5 prefix term; a query with no
    /// usable words falls back to a plain table scan. The predicate clauses are
    /// shared so both paths always filter identically.
    /// </summary>
    public List<LibraryItem> Search(string? query = null, int limit = 500, string? kind = null, string? app = null, DateTime? since = null,
        string? site = null, string? tag = null, string sort = "newest")
    {
        // FTS queries keep relevance order unless the user explicitly picks a sort.
        var orderBy = sort switch
        {
            "oldest" => "c.captured_at ASC",
            "title" => "c.title COLLATE NOCASE ASC, c.captured_at DESC",
            "app" => "c.app COLLATE NOCASE ASC, c.captured_at DESC",
            _ => "c.captured_at DESC",
        };
        using var cmd = _db.CreateCommand();

        // Each word keeps only letters, digits and - . @ _. Quotes and FTS operators are stripped,
        // so a term can be wrapped in quotes below without breaking the MATCH syntax. A query made
        // only of symbols ends up with no terms.
        var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => new string(t.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '@' or '_').ToArray()))
            .Where(t => t.Length > 0)
            .ToList();
        // No usable terms: plain scan in the requested order.
        if (terms.Count == 0)
        {
            cmd.CommandText = "SELECT id,path,captured_at,title,app,tags,caption,kind FROM captures c WHERE 1=1 "
                              + Filters() + " ORDER BY " + orderBy + " LIMIT $n";
        }
        else
        {
            // Every word is a required prefix term ("err sign" finds "error signup").
            cmd.CommandText =
                $"""
            SELECT c.id,c.path,c.captured_at,c.title,c.app,c.tags,c.caption,c.kind
            FROM captures_fts f JOIN captures c ON c.rowid=f.rowid
            WHERE captures_fts MATCH $q {Filters()}
            ORDER BY {(sort is "newest" or "relevance" ? "bm25(captures_fts, 6.0, 2.0, 3.0, 2.0, 5.0, 4.0, 1.0, 3.0)" : orderBy)} LIMIT $n
            """;
            // "err sign" becomes "err"* AND "sign"*, so every word must start some token.
            cmd.Parameters.AddWithValue("$q", string.Join(" AND ", terms.Select(t => $"\"{t}\"*")));
        }

        // Parameters are bound only for the filters that Filters() actually emits. Adding a filter
        // means changing both places.
        cmd.Parameters.AddWithValue("$n", limit);
        if (kind is not null) cmd.Parameters.AddWithValue("$kind", kind);
        if (app is not null) cmd.Parameters.AddWithValue("$app", app);
        if (since is not null) cmd.Parameters.AddWithValue("$since", since.Value.ToString("o"));
        // Match the whole host with or without a leading www., ending at a port or a path; the url gets a closing "/" so a bare host ends there too.
        if (site is not null) cmd.Parameters.AddWithValue("$site", $"%://{Like(site)}/%");
        if (site is not null) cmd.Parameters.AddWithValue("$site2", $"%://www.{Like(site)}/%");
        if (site is not null) cmd.Parameters.AddWithValue("$site3", $"%://{Like(site)}:%");
        if (site is not null) cmd.Parameters.AddWithValue("$site4", $"%://www.{Like(site)}:%");
        // The tag must match a whole tag, case-insensitively. Stored "Bug, UAT" is compared as
        // ",bug,uat," against "%,uat,%", so "ua" does not match.
        if (tag is not null) cmd.Parameters.AddWithValue("$tag", $"%,{Like(tag.ToLowerInvariant())},%");
        var list = new List<LibraryItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LibraryItem(r.GetString(0), r.GetString(1), DateTime.Parse(r.GetString(2)),
                r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4),
                r.IsDBNull(5) ? "" : r.GetString(5), r.IsDBNull(6) ? "" : r.GetString(6), r.GetString(7)));
        return list;

        // One local function builds the WHERE tail for both queries, so the FTS and the plain
        // search always filter alike.
        string Filters() =>
            (kind is null ? "" : " AND c.kind=$kind")
            + (app is null ? "" : " AND c.app=$app")
            + (since is null ? "" : " AND c.captured_at>=$since")
            + (site is null ? "" : " AND ((c.url || '/') LIKE $site ESCAPE '\\' OR (c.url || '/') LIKE $site2 ESCAPE '\\' OR c.url LIKE $site3 ESCAPE '\\' OR c.url LIKE $site4 ESCAPE '\\')")
            + (tag is null ? "" : " AND (',' || replace(lower(c.tags), ', ', ',') || ',') LIKE $tag ESCAPE '\\'");

        // The user's text matches itself only: LIKE's wildcards and the escape character are escaped.
        static string Like(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    }

    /// <summary>
    /// Rebuild the image index from the captures folder, which is the source of
    /// truth. Video rows are kept, except those whose file is gone.
    /// Returns the number of files indexed.
    /// </summary>
    public int Reindex()
    {
        // Image rows are rebuilt from the files below. Video and gif rows keep their ids and
        // titles, and only their orphans are removed.
        Exec("DELETE FROM captures WHERE kind='image';"); // video rows are kept; orphans are dropped below
        var n = 0;
        // Orphans first: rows whose file is gone.
        foreach (var (path, _) in MediaRows())
            if (!File.Exists(path)) RemovePath(path);

        // With no captures folder, 0 is returned even though image rows were already deleted.
        if (!Directory.Exists(AppPaths.CapturesDir)) return 0;
        foreach (var file in Directory.EnumerateFiles(AppPaths.CapturesDir, "*.*", SearchOption.AllDirectories))
            if (SyncFile(file)) n++;
        return n;
    }

    private List<(string Path, string Id)> MediaRows()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT path, id FROM captures WHERE kind <> 'image'";
        var list = new List<(string, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>
    /// Startup sync: rows whose file is gone are dropped, a project whose picture
    /// is gone is dropped and recycled, and new files in the captures folder are
    /// indexed. Returns the number of changes.
    /// </summary>
    public int QuickSync()
    {
        // Paths are read into a list first, so the reader is closed before RemovePath changes the
        // table.
        var known = new List<string>();
        using (var seen = _db.CreateCommand())
        {
            seen.CommandText = "SELECT path FROM captures";
            using var r = seen.ExecuteReader();
            while (r.Read()) known.Add(r.GetString(0));
        }

        var changed = 0;
        foreach (var path in known)
            if (!File.Exists(path))
            {
                RemovePath(path);
                changed++;
            }
            else if (AppPaths.IsProject(path) && AppPaths.PictureOf(path) == null)
            {
                RemovePath(path);
                changed++;
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                catch { }
            }

        if (!Directory.Exists(AppPaths.CapturesDir)) return changed;
        // Compared case-insensitively, matching the path handling elsewhere in this class.
        var have = new HashSet<string>(known, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(AppPaths.CapturesDir, "*.*", SearchOption.AllDirectories))
            if (!have.Contains(file) && SyncFile(file)) changed++;

        return changed;
    }

    /// <summary>The project file that belongs to a picture, if there is one.</summary>
    private static string? ProjectFor(string picture)
    {
        // A picture's project sits in a ".solvivan" folder next to it: "a/shot.png" maps to
        // "a/.solvivan/shot.clip".
        var projectPath = Path.Combine(Path.GetDirectoryName(picture)!, ".solvivan",
            Path.GetFileNameWithoutExtension(picture) + ".clip");
        return File.Exists(projectPath) ? projectPath : null;
    }

    /// <summary>
    /// Move all existing flat .clip captures into their projects folder and index
    /// them again. Returns the number of newly converted files.
    /// </summary>
    public async Task<int> ConvertOlderCapturesAsync(Func<Task>? yield = null)
    {
        if (!Directory.Exists(AppPaths.CapturesDir))
            return 0;

        var converted = 0;

        // ToList takes a snapshot, because the loop writes new .clip files under the same tree it
        // enumerates.
        foreach (var clip in Directory.EnumerateFiles(AppPaths.CapturesDir, "*.clip", SearchOption.AllDirectories).ToList())
        {
            if (AppPaths.IsProject(clip)) continue; // already a bundle member
            var dir = Path.GetDirectoryName(clip)!;
            // Any folder path containing "\Exports" is skipped.
            if (dir.Contains(Path.DirectorySeparatorChar + "Exports", StringComparison.OrdinalIgnoreCase))
                continue; // exported standalone project — not a capture bundle

            try
            {
                var target = Path.Combine(AppPaths.ProjectsFolder(dir), Path.GetFileName(clip));
                // An existing target is never overwritten, and the flat file is left in place.
                if (File.Exists(target))
                    continue;

                // The steps run in a fixed order: write the copy, delete the flat file, drop its
                // row, then index the copy. If Save throws, the original file and its row stay
                // untouched.
                var doc = ClipFile.Load(clip);
                ClipFile.Save(doc, target);
                File.Delete(clip);
                RemovePath(clip);
                Upsert(doc);
                converted++;
            }
            catch
            {
                // Unreadable capture — left alone so a broken file never takes startup down.
            }

            // Runs after every file, even skipped or failed ones, so the caller gets control
            // between steps.
            if (yield is not null)
                await yield();
        }

        return converted;
    }

    public bool Contains(string path)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM captures WHERE path=$p";
        cmd.Parameters.AddWithValue("$p", path);
        return cmd.ExecuteScalar() is not null;
    }

    public void RemovePath(string path)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM captures WHERE path=$p";
        cmd.Parameters.AddWithValue("$p", path);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Index/refresh one file; returns whether it's part of the library now.</summary>
    public bool SyncFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // A .png or .jpg that no longer exists means its project should go too. The project row is
        // removed and the file recycled.
        if (ext is ".png" or ".jpg" && !File.Exists(path))
        {
            var project = ProjectFor(path);
            if (project != null)
            {
                RemovePath(project);
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(project,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                catch { }
                return false;
            }
        }

        // Only projects and recordings are indexed from disk. Pictures are reached through their
        // project.
        if (ext is not (".clip" or ".mp4" or ".gif")) return false;
        // Export and guide folders hold output, not captures. Unlike the Exports check in
        // ConvertOlderCapturesAsync, these need a separator on both sides.
        if (path.Contains(Path.DirectorySeparatorChar + "Exports" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        if (path.Contains(Path.DirectorySeparatorChar + "Guides" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        // A listed file that has since vanished is unindexed.
        if (!File.Exists(path)) { RemovePath(path); return false; }

        try
        {
            if (ext == ".clip")
            {
                // Projects always re-index: title/tags/OCR land in the sidecar
                // independently of the picture, so the picture's timestamp
                // isn't a reliable change detector.
                var doc = ClipFile.Load(path);
                // Both the row keyed by this path and the row keyed by the document id are
                // cleared. A project that moved or was copied then ends up with one row at its
                // current path.
                RemovePath(path); // a legacy entry for the same file, if any
                using (var del = _db.CreateCommand())
                {
                    del.CommandText = "DELETE FROM captures WHERE id=$id";
                    del.Parameters.AddWithValue("$id", doc.Id.ToString("N"));
                    del.ExecuteNonQuery();
                }
                Upsert(doc);
                return true;
            }
            // Media already indexed keeps its row and id. A new row gets a fresh random id, so
            // re-adding the same file after removal changes its id.
            if (Contains(path)) return true;
            var title = Path.GetFileNameWithoutExtension(path);
            UpsertMedia(new MediaEntry(Guid.NewGuid().ToString("N"), path, File.GetCreationTime(path),
                title, "Solvivan recorder", ext == ".gif" ? "gif" : "video", "", ""));
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal void Execute(string sql) => Exec(sql);
    internal SqliteCommand Command(string sql) { var c = _db.CreateCommand(); c.CommandText = sql; return c; }

    /// <summary>Recognized text stored for a capture id.</summary>
    internal string TextOf(string id)
    {
        using var cmd = Command("SELECT ocr FROM captures WHERE id=$id");
        cmd.Parameters.AddWithValue("$id", id);
        // An unknown id or a NULL ocr both give "".
        return cmd.ExecuteScalar() as string ?? "";
    }

    private void Exec(string sql) { using var c = _db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
    public void Dispose() => _db.Dispose();
}
