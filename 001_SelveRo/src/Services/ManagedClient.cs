/*
 * Builds and selects verified copies of the game client under Root, with current.txt naming the
 * committed client-<32 hex> folder that Current and ManagedLaunchPolicy read. Prepare checks every
 * manifest entry and hashes every source file before writing anything. If the previously selected
 * copy already matches every entry, it only re-stamps that copy. Otherwise it fills a new staging
 * folder, preferring matching files from the previous copy, carries USER files over, writes
 * .complete and then switches current.txt. A lock file in Root is held open exclusively for the
 * whole run, so a second Prepare on the same root fails to open it, and a failed run deletes its
 * own staging folder.
 */
namespace SelveRo.Services;

public static class ManagedClient
{
    /// <summary>
    /// ManifestPath also switches on the descriptor, so this is true whenever a descriptor exists
    /// or, without one, when local-baseline.json ships beside the executable.
    /// </summary>
    public static bool SetupAvailable => File.Exists(ClientDownload.DescriptorPath) || File.Exists(ManifestPath);

    public static string ManifestPath => !File.Exists(ClientDownload.DescriptorPath) ? Path.Combine(AppContext.BaseDirectory, "local-baseline.json") : ClientDownload.PreparedManifest;
    public static string Root => Path.Combine(AppContext.BaseDirectory, "local-data", "clients");

    /// <summary>Returns only a complete, safe installation; never creates or normalizes user data.</summary>
    public static string? Current()
    {
        string mark = Path.Combine(Root, "current.txt");
        if (!File.Exists(mark)) return null;
        // The id must be client- plus 32 lowercase hex, the Guid "N" form Prepare creates, so a
        // hand-edited selection throws instead of quietly returning null.
        string id = File.ReadAllText(mark).Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^client-[a-f0-9]{32}$")) throw new IOException("Invalid managed client selection. Run setup again.");
        string path = SafePath(Root, id);
        CheckAncestry(path);
        // A folder without .complete has not been committed, so it counts as no installation.
        return File.Exists(Path.Combine(path, ".complete")) ? path : null;
    }

    public static string SafePath(string root, string relative)
    {
        // Paths are relative and slash-separated only: "../x", "a//b", "./a", "dir./f" and "C:x"
        // are all rejected before the combine below.
        if (relative.StartsWith('.') || string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.Contains('\\') || relative.Split('/').Any(p => p is ".." or "." or "" || p.EndsWith('.') || p.EndsWith(' '))) throw new IOException("Invalid path in client manifest: " + relative);
        // Device names are matched per segment and case-insensitively, with or without an
        // extension, so both "nul.txt" and "LPT1" fail.
        if (relative.Split('/').Any(p => p.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) throw new IOException("Reserved Windows path in client manifest.");
        string baseFull = Path.GetFullPath(root).TrimEnd('\\', '/');
        string full = Path.GetFullPath(Path.Combine(baseFull, relative));
        // The separator is appended so that a root of "...\clients" cannot accept a sibling such
        // as "...\clients2\x", and the root itself is never returned.
        if (!full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Client manifest path escapes its installation.");
        return full;
    }

    private static bool Matches(string path, ClientFile file)
    {
        // Re-check immediately before opening.
        CheckAncestry(path);
        // The size check runs first, so a file of the wrong length is rejected without being
        // hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase, while the manifest regex allows either case, hence
        // the case-insensitive comparison.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a descriptor, setup goes through ClientDownload; otherwise the synchronous Prepare runs
    /// on the thread pool against the local baseline.
    /// </summary>
    public static Task<string> PrepareAsync(IProgress<string>? progress = null, CancellationToken ct = default)
        => File.Exists(ClientDownload.DescriptorPath)
            ? ClientDownload.PrepareAsync(ClientDownload.DescriptorPath, ClientDownload.CacheRoot, Root, progress, ct)
            : Task.Run(() => Prepare(ManifestPath, Root, progress, ct), ct);

    public static void CheckAncestry(string path) => WindowsPathSafety.CheckAncestry(path);

    public static List<ClientFile> WithPlayOnlineData(IEnumerable<ClientFile> recipe)
    {
        var files = recipe.ToList();
        var existing = files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The mirroring applies only to recipes that include the PlayOnline viewer core.
        if (!existing.Contains("PlayOnlineViewer/viewer/com/polcore.dll")) return files;
        // The loop iterates over a snapshot because entries are appended to files inside it.
        foreach (var file in files.ToArray())
        {
            if (!file.Path.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) continue;
            string mirrored = "PlayOnlineViewer/" + file.Path;
            // Each data/ entry gets a copy with the same hash, size and source, for example
            // "data/dic/fep.dic" becomes "PlayOnlineViewer/data/dic/fep.dic", unless that path is
            // already listed.
            if (existing.Add(mirrored)) files.Add(file with { Path = mirrored });
        }
        return files;
    }

    public static void ValidatePlayOnlineData(string game)
    {
        string viewer = Path.Combine(game, "PlayOnlineViewer");
        // Installs without the viewer core have no dictionaries to check.
        if (!File.Exists(Path.Combine(viewer, "viewer", "com", "polcore.dll"))) return;
        string[] required = ["chat_name.dic", "entry.dic", "entry_b.dic", "entry_f.dic", "entrynw.dic", "entryz.dic", "fep.dic", "vulgar2.dic"];
        foreach (string name in required)
        {
            string path = Path.Combine(viewer, "data", "dic", name);
            CheckAncestry(path);
            // Each of these dictionaries must exist and be non-empty, or play is blocked with a
            // setup message.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new IOException("The separate copy is missing PlayOnline name-checking files. Run Set up / Repair Legendary before playing.");
        }
    }

    /// <summary>
    /// Prepares a second game directory. The official retail folder is hashed but not modified.
    /// In place of large downloads, unchanged files are copied from an already verified previous
    /// copy at the local filesystem layer.
    /// </summary>
    public static string Prepare(string manifest, string root, IProgress<string>? progress = null, CancellationToken ct = default, bool saveRecipe = false)
    {
        CheckAncestry(root);
        byte[] manifestBytes = File.ReadAllBytes(manifest);
        // The PlayOnline mirror entries are added before validation, so they are path-checked,
        // counted and copied like any other entry.
        var files = WithPlayOnlineData(System.Text.Json.JsonSerializer.Deserialize<List<ClientFile>>(manifestBytes) ?? throw new IOException("Missing local baseline manifest."));
        if (files.Count == 0) throw new IOException("Empty client manifest.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // The result is discarded, and the call only rejects unsafe paths up front.
            SafePath(root, file.Path);
            // Duplicates are detected case-insensitively, matching how Windows treats the paths.
            if (!seen.Add(file.Path) || file.Size < 0 || !System.Text.RegularExpressions.Regex.IsMatch(file.Sha256, "^[a-fA-F0-9]{64}$")) throw new IOException("Invalid or duplicate client manifest entry.");
        }
        // .complete stores this hash, which ManagedLaunchPolicy compares against the SHA-256 of
        // the manifest file, so without saveRecipe it is the hash of the raw manifest bytes.
        byte[] recipeBytes = saveRecipe ? System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(files) : manifestBytes;
        string manifestHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(recipeBytes));
        Directory.CreateDirectory(root);
        using var setupLock = new FileStream(Path.Combine(root, ".setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string? previous = null;
        string mark = Path.Combine(root, "current.txt");
        // Unlike Current, a malformed selection here is ignored and setup simply proceeds without
        // a previous copy.
        if (File.Exists(mark) && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(mark).Trim(), "^client-[a-f0-9]{32}$")) previous = SafePath(root, File.ReadAllText(mark).Trim());
        if (previous != null) CheckAncestry(previous);
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct };
        int checkedFiles = 0;
        // All sources are verified before any space check or write, so a bad baseline fails with
        // nothing created.
        Parallel.For(0, files.Count, parallel, i =>
        {
            ct.ThrowIfCancellationRequested();
            if (!Matches(files[i].Source, files[i])) throw new IOException("Baseline file failed verification: " + files[i].Path);
            // Loop bodies run concurrently on up to eight workers, so the counter needs
            // Interlocked, and progress is reported every 250 files.
            int n = Interlocked.Increment(ref checkedFiles);
            if (n % 250 == 0) progress?.Report($"Checking source files: {n:N0} / {files.Count:N0}");
        });
        // This fast path re-stamps the existing copy in place and returns without touching
        // current.txt.
        if (previous != null && File.Exists(Path.Combine(previous, ".complete")) && files.All(file => Matches(SafePath(previous, file.Path), file)))
        {
            if (saveRecipe) File.WriteAllBytes(Path.Combine(previous, ".download-baseline.json"), recipeBytes);
            File.WriteAllText(Path.Combine(previous, ".complete"), manifestHash);
            ClientRegion.StampLocalBaseline(previous);
            progress?.Report("Your managed game files already match. No replacement needed.");
            return previous;
        }
        // The space check counts every file, including those that will be reused from the previous
        // copy.
        StoragePreflight.Ensure([(root, files.Sum(file => file.Size))]);
        string id = "client-" + Guid.NewGuid().ToString("N");
        string staging = SafePath(root, id);
        Directory.CreateDirectory(staging);
        try
        {
            int copiedFiles = 0;
            Parallel.For(0, files.Count, parallel, i =>
            {
                ct.ThrowIfCancellationRequested();
                ClientFile file = files[i];
                string destination = SafePath(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                string? reuse = previous == null ? null : SafePath(previous, file.Path);
                // Copies never overwrite, and each destination is re-hashed after copying
                // regardless of where it came from.
                File.Copy(reuse != null && Matches(reuse, file) ? reuse : file.Source, destination, false);
                if (!Matches(destination, file)) throw new IOException("Copied file failed verification: " + file.Path);
                int done = Interlocked.Increment(ref copiedFiles);
                if (done == 1 || done % 250 == 0) progress?.Report($"Preparing Legendary: {done:N0} / {files.Count:N0}");
            });
            if (previous != null) CheckAncestry(SafePath(previous, "USER"));
            // USER files are carried over as they are, without hashing, into the new copy.
            if (previous != null && Directory.Exists(SafePath(previous, "USER")))
                foreach (string old in WindowsPathSafety.EnumerateFiles(Path.Combine(previous, "USER")))
                {
                    ct.ThrowIfCancellationRequested();
                    // The relative path is converted to forward slashes because SafePath rejects
                    // backslashes.
                    string relative = Path.GetRelativePath(previous, old).Replace('\\', '/');
                    string oldPath = SafePath(previous, relative);
                    string target = SafePath(staging, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(oldPath, target);
                }
            ct.ThrowIfCancellationRequested();
            if (saveRecipe) File.WriteAllBytes(Path.Combine(staging, ".download-baseline.json"), recipeBytes);
            File.WriteAllText(Path.Combine(staging, ".complete"), manifestHash);
            ClientRegion.StampLocalBaseline(staging);
            // The selection is written to a side file and then renamed over current.txt, only
            // after .complete exists, so the switch happens in a single rename.
            File.WriteAllText(mark + ".new", id);
            File.Move(mark + ".new", mark, true);
            progress?.Report("Verified Legendary game copy prepared. Previous installations retained.");
            return staging;
        }
        catch
        {
            // Any failure, including cancellation, removes this run's staging folder before the
            // exception propagates.
            DiscardIncomplete(root, staging);
            throw;
        }
    }

    /// <summary>Removes only the uncommitted invocation staging folder so a failed first setup cannot look valid later.</summary>
    private static void DiscardIncomplete(string root, string staging)
    {
        try
        {
            string rootFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            string full = Path.GetFullPath(staging);
            // Deletion proceeds only for a direct child of root named client-<32 hex> that exists
            // and has no .complete marker.
            if (!string.Equals(Path.GetDirectoryName(full), rootFull, StringComparison.OrdinalIgnoreCase) ||
                !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(full), "^client-[a-f0-9]{32}$") ||
                !Directory.Exists(full) || File.Exists(Path.Combine(full, ".complete"))) return;
            string mark = Path.Combine(rootFull, "current.txt");
            // The currently selected folder is never deleted.
            if (File.Exists(mark) && File.ReadAllText(mark).Trim() == Path.GetFileName(full)) return;
            CheckAncestry(full);
            // Every entry is checked before the recursive delete, and a failed check ends up in
            // the catch below, which leaves the folder in place.
            foreach (string item in Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)) CheckAncestry(item);
            Directory.Delete(full, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Never mask the original setup failure or delete an unexpected path.
        }
    }
}
