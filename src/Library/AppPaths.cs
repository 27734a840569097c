using System;
using System.IO;
using System.Linq;

namespace Clip.Library
{
    /// <summary>Where Solvivan keeps its data.</summary>
    public static class AppPaths
    {
        public static string DataDir { get; set; }
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvivan");
        public static string CapturesDir { get; set; }
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Solvivan");
        /// <summary>The library database, in the data folder.</summary>
        public static string DbPath => Path.Combine(DataDir, "library.db");
        public static bool MovedCaptures { get; private set; }

        /// <summary>Brings the data and captures over from the folders named
        /// after the name Solvivan used to go by, so changing that name never
        /// strands anyone's captures.</summary>
        public static void MoveFromOldName(string localRoot = null, string docsRoot = null)
        {
            localRoot ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            docsRoot ??= Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Order matters only in that each root is handled on its own; the data folder's move
            // result is discarded because only a move of captures is reported.
            DataDir = MoveOldFolder(Path.Combine(localRoot, "Clip"), DataDir, out _);
            CapturesDir = MoveOldFolder(Path.Combine(docsRoot, "Clip"), CapturesDir, out var moved);
            // True only when captures were moved or merged; a data-folder move leaves this false.
            MovedCaptures = moved;
        }

        /// <summary>Moves whatever the new folder is missing from one folder
        /// to the other, and leaves anything already there alone. Returns
        /// whether it moved any files.</summary>
        static bool MergeMissing(string from, string to)
        {
            bool moved = false;
            // Asked once, so a database moved below still brings its -wal and -shm files along.
            bool hasDb = File.Exists(Path.Combine(to, "library.db"));
            try
            {
                foreach (var dir in Directory.GetDirectories(from))
                {
                    var dest = Path.Combine(to, Path.GetFileName(dir));
                    if (!Directory.Exists(dest))
                    {
                        // A failed move leaves that folder behind without stopping the rest of the
                        // merge.
                        try { Directory.Move(dir, dest); moved = true; }
                        catch { }
                        continue;
                    }
                    // A folder present on both sides is merged file by file, so nothing already in
                    // the new tree is overwritten.
                    moved |= MergeMissing(dir, dest);
                }
                foreach (var file in Directory.GetFiles(from))
                {
                    // The database already in place must not be replaced.
                    if (hasDb && Path.GetFileName(file).StartsWith("library.db", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var dest = Path.Combine(to, Path.GetFileName(file));
                    if (!File.Exists(dest))
                    {
                        try { File.Move(file, dest); moved = true; }
                        catch { }
                    }
                }
                // The old folder is removed only once empty; anything that failed to move, or the
                // skipped database files, keep it in place.
                if (!Directory.EnumerateFileSystemEntries(from).Any())
                    Directory.Delete(from);
            }
            catch { }
            return moved;
        }

        /// <summary>Renames a folder to the casing the path asks for.</summary>
        static void FixCase(string path)
        {
            try
            {
                var parent = Path.GetDirectoryName(path);
                var want = Path.GetFileName(path);
                // On Windows the name match is case-insensitive, so this finds the folder under
                // whatever casing it has now, e.g. "solvivan" when "Solvivan" is wanted.
                var got = new DirectoryInfo(parent).GetDirectories(want).FirstOrDefault()?.Name;
                if (got == null || got == want)
                    return;

                // A folder cannot be renamed to a name differing only in
                // case, so it goes by a temporary name in between.
                var temp = Path.Combine(parent, want + ".renaming");
                // If the second move fails, the folder is left under the ".renaming" name, and the
                // error is swallowed.
                Directory.Move(Path.Combine(parent, got), temp);
                Directory.Move(temp, path);
            }
            catch { }
        }

        public static string SettingsPath => Path.Combine(DataDir, "settings.json");
        /// <summary>
        /// Where a new capture is written.
        /// </summary>
        /// <remarks>
        /// The name says when it was taken and ends in a number when needed,
        /// because two shots taken in the same second would otherwise share a
        /// name and one would write over the other.
        /// </remarks>
        public static string NewCapturePath(DateTime at, string ext = ".clip")
        {
            // A screenshot is called "Screenshot", a recording "Screen
            // Recording" - which of the two is decided by the extension.
            string Name(int i) => FriendlyName(at,
                ext is ".mp4" or ".gif") + (i > 1 ? $" ({i})" : "");

            // Captures are grouped by month, e.g. a shot on 3 March 2024 goes into "2024-03".
            var month = Path.Combine(CapturesDir, at.ToString("yyyy-MM"));
            Directory.CreateDirectory(month);
            // A project goes into the hidden projects folder, under a name
            // its picture does not already take.
            // Any other type is just the file, written as chosen.
            if (ext == ".clip")
            {
                var projects = ProjectsFolder(month);
                int i = 1;
                // Pictures are checked too because ProjectOf finds a project by its picture's
                // name; a project named like an unrelated picture would be paired with it.
                while (File.Exists(Path.Combine(projects, Name(i) + ".clip"))
                    || File.Exists(Path.Combine(month, Name(i) + ".png"))
                    || File.Exists(Path.Combine(month, Name(i) + ".jpg")))
                    i++;
                // With "Screenshot … at 10.00.00" and its .png already present, this yields
                // "Screenshot … at 10.00.00 (2).clip".
                return Path.Combine(projects, Name(i) + ".clip");
            }

            string path = Path.Combine(month, Name(1) + ext);
            // The first free name wins; the first candidate has no number, the next is "(2)".
            for (int i = 2; File.Exists(path); i++)
                path = Path.Combine(month, Name(i) + ext);
            return path;
        }

        /// <summary>What a capture taken at that moment is called.</summary>
        public static string FriendlyName(DateTime at, bool video = false)
            => SafeFileName(string.Format(
                    Clip.Ui.L.T(video ? "Screen Recording {0} at {1}"
                                      : "Screenshot {0} at {1}"),
                    at.ToString("yyyy-MM-dd"),
                    at.ToString("HH.mm.ss")));

        /// <summary>
        /// A name made fit for a file - characters Windows refuses replaced,
        /// what is left tidied up, and names Windows reserves for devices
        /// given a prefix.
        /// </summary>
        public static string SafeFileName(string name, string fallback = "Screenshot")
        {
            var bad = Path.GetInvalidFileNameChars();
            // A null name is treated as empty; each refused or control character becomes a blank,
            // e.g. "a:b" becomes "a b".
            var s = new string((name ?? "")
                .Select(c => bad.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
            // Runs of blanks become one.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s{2,}", " ").Trim().Trim('.', ' ');
            // Capped at 120 characters so the name plus folder and extension stays well under 260,
            // then trimmed again so the cut cannot leave a trailing dot or blank.
            if (s.Length > 120)                                    // the 260-character path limit
                s = s[..120].TrimEnd('.', ' ');

            // Windows refuses these names whatever the extension.
            var stem = s.Split('.')[0].Trim().ToUpperInvariant();
            // Only the part before the first dot counts, so "con.txt" becomes "_con.txt" and
            // "COM1" becomes "_COM1", while "COM10" or "CONSOLE" stay as they are.
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
                s = "_" + s;

            // A name made only of refused characters, blanks or dots ends up empty and gets the
            // fallback.
            return s.Length > 0 ? s : fallback;
        }

        /// <summary>Where a copy of a capture goes when it is saved - empty
        /// when nowhere is picked.</summary>
        public static string? PictureCopyDir { get; set; }

        /// <summary>Reads the setting. "" means no copy, and a path is its own
        /// folder - but "Desktop" stands for the desktop folder, resolved
        /// here rather than where it is written.</summary>
        public static string? CopyDirFor(string setting)
        {
            // Empty or blank means no copy is made.
            if (string.IsNullOrWhiteSpace(setting)) return null;
            // Only the exact text "Desktop" is resolved; any other value is used as a folder path
            // as it stands.
            return setting == "Desktop"
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : setting;
        }

        /// <summary>Whether the desktop lies inside OneDrive, where a copy
        /// of a capture would be synced away.</summary>
        public static bool DesktopInOneDrive
            => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                   .Contains("OneDrive", StringComparison.OrdinalIgnoreCase);

        /// <summary>The hidden folder a capture's project lives in, kept out
        /// of sight beside the pictures.</summary>
        public static string ProjectsFolder(string folder)
        {
            var hidden = new DirectoryInfo(Path.Combine(folder, ".solvivan"));
            if (!hidden.Exists)
            {
                // The hidden flag is set only when the folder is created here; an existing ".solvivan"
                // folder keeps whatever attributes it has.
                hidden.Create();
                hidden.Attributes |= FileAttributes.Hidden;
            }
            return hidden.FullName;
        }
        /// <summary>Whether a file is a project file: a .clip file inside
        /// the hidden projects folder.</summary>
        public static bool IsProject(string path)
            => path.EndsWith(".clip", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), ".solvivan",
                             StringComparison.OrdinalIgnoreCase);

        /// <summary>A project's picture, or null when the file is not a
        /// project or its picture does not exist.</summary>
        public static string? PictureOf(string path)
        {
            if (!IsProject(path)) return null;
            // A project sits one level down in ".solvivan", so its picture is looked for in the month
            // folder above it.
            var month = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
            var name = Path.GetFileNameWithoutExtension(path);
            // Any still image can be a project's picture.
            foreach (var ext in new[] { ".png", ".jpg" })
                if (File.Exists(Path.Combine(month, name + ext)))
                    return Path.Combine(month, name + ext);
            // When both exist, the .png is returned before the .jpg.
            return null;
        }

        /// <summary>The project behind a picture, or null when it has none -
        /// a project takes its name from its picture, and lives in the
        /// hidden folder beside it.</summary>
        public static string? ProjectOf(string picture)
        {
            // The project's path is built whether or not the picture itself exists; only the
            // project file is checked.
            var path = Path.Combine(Path.GetDirectoryName(picture)!, ".solvivan",
                                    Path.GetFileNameWithoutExtension(picture) + ".clip");
            return File.Exists(path) ? path : null;
        }

        /// <summary>The file to show somewhere - a project's picture, never
        /// the project itself.</summary>
        public static string VisibleFile(string path) => PictureOf(path) ?? path;
        /// <summary>png or jpg - what a picture is saved as.
        /// Settable from the app settings.</summary>
        public static string PictureFormat { get; set; } = "png";
        /// <summary>
        /// Thumbnails live with the data rather than the captures, keyed by id.
        /// </summary>
        public static string ThumbPath(string id)
            => Path.Combine(DataDir, "thumbs", id + ".png");

        // ---- internals -------------------------------------------------

        internal static string MoveOldFolder(string old, string now, out bool moved)
        {
            moved = false;
            // Give the target the casing it is asked for before anything
            // is moved into it.
            FixCase(now);
            if (!Directory.Exists(old))
                return now;
            if (!Directory.Exists(now))
            {
                // When the old folder cannot be moved, the old path is returned so the app keeps
                // reading the data where it still lies rather than pointing at an empty new
                // folder.
                try { Directory.Move(old, now); moved = true; return now; }
                catch { return old; }
            }

            // Both exist: fill the new one up with what it is missing, and
            // take the empty shell away. Anything already there wins.
            moved = MergeMissing(old, now);
            return now;
        }
    }
}
