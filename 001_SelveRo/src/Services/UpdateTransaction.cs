/*
 * Installs a set of files under a root folder as one unit. Each changed file is downloaded into a
 * work folder, checked against its size and SHA-256, and backed up. Every entry is then recorded
 * in a journal, copied into place and checked again. A committed marker followed by removal of the
 * work folder ends a run. If any step throws, Recover uses the journal to copy the backups back
 * and delete files that were newly added. A lock file opened with FileShare.None keeps a second
 * apply on the same root from starting, and Recover runs first so an interrupted earlier run is
 * rolled back. ApplyAsync wraps a byte-array downloader onto the streamed path.
 */
using System.Collections.Generic; using System.Linq; using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions; using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>Crash-safe file staging; commits only after every new file verifies.</summary>
public static class UpdateTransaction
{
    private const string Folder = ".legendary-update";
    /// <summary>
    /// Backslashes become forward slashes before ManagedClient.SafePath, and the resolved path then
    /// goes through CheckAncestry.
    /// </summary>
    public static string SafePath(string root, string relative) { var p = ManagedClient.SafePath(root, relative.Replace('\\','/')); ManagedClient.CheckAncestry(p); return p; }
    /// <summary>
    /// True from the moment the journal is written until cleanup, and also after a run that stopped
    /// in between.
    /// </summary>
    public static bool Pending(string root) => !string.IsNullOrWhiteSpace(root) && File.Exists(Path.Combine(root, Folder, "journal.json"));
    /// <summary>
    /// Produces uppercase hex, and every comparison against it ignores case, so manifest hashes may
    /// use either case.
    /// </summary>
    public static string Hash(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
    public static void Validate(IEnumerable<UpdateFile> files, string root)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var full = SafePath(root, f.Path);
            // Rejects a target path seen twice, a negative size, a size above 2L << 30 =
            // 2,147,483,648 bytes, or a hash that is not exactly 64 hex characters; a null hash is
            // tested as empty and fails.
            if (!seen.Add(full) || f.Size < 0 || f.Size > (2L << 30) || !Regex.IsMatch(f.Sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new IOException("Invalid or duplicate file in the update manifest.");
        }
    }

    public static Task<int> ApplyAsync(string root, IReadOnlyList<UpdateFile> files, Func<UpdateFile, CancellationToken, Task<byte[]>> download, IProgress<string> progress, CancellationToken ct, Action<int> beforePromote = null) =>
        ApplyStreamedAsync(root, files, async (file, output, token) =>
        {
            var bytes = await download(file, token);
            await output.WriteAsync(bytes, token);
        }, progress, ct, beforePromote);

    public static async Task<int> ApplyStreamedAsync(string root, IReadOnlyList<UpdateFile> files, Func<UpdateFile, Stream, CancellationToken, Task> download, IProgress<string> progress, CancellationToken ct, Action<int> beforePromote = null)
    {
        // The root is made absolute first, so validation, the lock file and the work folder all
        // share one form of the path.
        root = Path.GetFullPath(root);
        Validate(files, root);
        Directory.CreateDirectory(root);
        ManagedClient.CheckAncestry(root);
        using var gate = new FileStream(Path.Combine(root, ".legendary-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Recover(root);
        // Only missing files or files whose hash differs are processed; if none differ, the method
        // returns 0 without creating the work folder.
        var changed = files.Where(f => !File.Exists(SafePath(root, f.Path)) || !Hash(SafePath(root, f.Path)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)).ToList();
        if (changed.Count == 0) return 0;
        var work = Path.Combine(root, Folder);
        ManagedClient.CheckAncestry(work);
        Directory.CreateDirectory(work);
        var entries = new List<Entry>();
        try
        {
            for (var i = 0; i < changed.Count; i++)
            {
                ct.ThrowIfCancellationRequested(); var file = changed[i];
                progress?.Report($"Downloading update: {i + 1:N0} / {changed.Count:N0}");
                // Staged files use their index in changed (new-0, new-1, …) and backups use old-i
                // with the same index, and the journal keeps that order, which is how Recover
                // pairs entries with backups.
                var staged = Path.Combine(work, "new-" + i);
                await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    await download(file, output, ct);
                // Size is checked before hashing, so a file declared as 1,024 bytes that arrives
                // with 1,000 fails without being hashed.
                if (new FileInfo(staged).Length != file.Size || !Hash(staged).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Downloaded file failed verification: " + file.Path);
                var dest = SafePath(root, file.Path); var existed = File.Exists(dest); var oldHash = "";
                // The backup is hashed so Recover can later confirm it is intact before restoring
                // from it.
                if (existed) { var backup = Path.Combine(work, "old-" + i); File.Copy(dest, backup); oldHash = Hash(backup); }
                entries.Add(new Entry(file.Path.Replace('\\','/'), existed, oldHash, file.Sha256));
            }
            ct.ThrowIfCancellationRequested();
            // The journal is written only after every download verifies; before this point no
            // destination has changed, and Recover simply deletes the work folder.
            AtomicFile.WriteText(Path.Combine(work, "journal.json"), JsonSerializer.Serialize(entries));
            for (var i = 0; i < entries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Gets the index of the entry about to be copied, before each copy.
                beforePromote?.Invoke(i);
                progress?.Report($"Installing verified update: {i + 1:N0} / {entries.Count:N0}");
                AtomicFile.Copy(Path.Combine(work, "new-" + i), SafePath(root, entries[i].Path));
            }
            // Every destination is rehashed after all copies, and a mismatch throws so the catch
            // rolls back all entries.
            foreach (var e in entries) if (!Hash(SafePath(root, e.Path)).Equals(e.NewHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Installed update failed verification.");
            // With this marker present, an interrupted cleanup leads Recover to delete the folder
            // instead of restoring old files.
            AtomicFile.WriteText(Path.Combine(work, "committed"), "verified");
            Clean(root);
            return changed.Count;
        }
        catch { Recover(root); throw; }
    }
    public static void Recover(string root)
    {
        var work = Path.Combine(Path.GetFullPath(root), Folder); ManagedClient.CheckAncestry(work); var journal = Path.Combine(work, "journal.json");
        if (!Directory.Exists(work)) return;
        if (File.Exists(journal) && !File.Exists(Path.Combine(work, "committed")))
        {
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(journal)) ?? throw new IOException("Unreadable update recovery record.");
            // All backups are checked before any destination is touched, so a missing or altered
            // backup stops recovery with files and work folder left as they are.
            for (var i = 0; i < entries.Count; i++)
            {
                SafePath(root, entries[i].Path); var backup = Path.Combine(work, "old-" + i); ManagedClient.CheckAncestry(backup);
                if (entries[i].Existed && (!File.Exists(backup) || !Hash(backup).Equals(entries[i].OldHash, StringComparison.OrdinalIgnoreCase))) throw new IOException("Update recovery needs its original backup. Repair is required before Play.");
            }
            for (var i = 0; i < entries.Count; i++)
            {
                var dest = SafePath(root, entries[i].Path);
                // Files that existed get their backup copied back, and files that were new are
                // deleted.
                if (entries[i].Existed) AtomicFile.Copy(Path.Combine(work, "old-" + i), dest); else if (File.Exists(dest)) File.Delete(dest);
            }
        }
        // Also reached when there is no journal or a committed marker exists, and in those cases
        // only the folder is removed.
        Clean(root);
    }
    private static void Clean(string root)
    {
        // The trailing separator keeps a sibling from passing the prefix test; for root C:\game
        // the bound is C:\game\, so C:\game-old\… fails.
        var full = Path.GetFullPath(Path.Combine(root, Folder)); var bound = Path.GetFullPath(root).TrimEnd('\\','/') + Path.DirectorySeparatorChar;
        if (!full.StartsWith(bound, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe update cleanup path.");
        if (!Directory.Exists(full)) return;
        // Every nested entry goes through CheckAncestry before the recursive delete.
        ManagedClient.CheckAncestry(full); foreach (var item in Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)) ManagedClient.CheckAncestry(item);
        Directory.Delete(full, true);
    }
    /// <summary>
    /// One journal row per changed file, holding a forward-slash path, whether a file existed
    /// before (restore or delete), and its old hash (empty when new) and new hash.
    /// </summary>
    public sealed record Entry(string Path, bool Existed, string OldHash, string NewHash);
}
