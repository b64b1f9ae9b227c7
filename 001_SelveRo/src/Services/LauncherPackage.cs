/*
 * Checks that a launcher folder can be written, and unpacks a launcher update archive after
 * validating every entry. Extract throws on a bad package before storage checks or extraction
 * begin. SameInstallation compares an executable's folder with a root folder.
 */
using System.IO;
using System.IO.Compression;

namespace SelveRo.Services;

public static class LauncherPackage {
    /// <summary>
    /// Probes the root, then local-data\launcher-backups, by creating a uniquely named temp file
    /// that is deleted on close; the first probe byte is flushed to disk. Any IO or access error
    /// becomes one IOException that keeps the cause as its inner exception.
    /// </summary>
    public static void EnsureWritable(string root) {
        try {
            ManagedClient.CheckAncestry(root);
            using (var marker = new FileStream(Path.Combine(root, $"launcher-write-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {
                marker.WriteByte(0);
                marker.Flush(true);
            }
            var local = Path.Combine(root, "local-data", "launcher-backups");
            ManagedClient.CheckAncestry(local);
            Directory.CreateDirectory(local);
            using var localMarker = new FileStream(Path.Combine(local, $"write-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException("The launcher folder cannot be updated. Keep the entire launcher folder and its local-data together in a writable location, then retry. Your current launcher has not changed.", ex);
        }
    }

    public static void Extract(string archive, string destination, bool managed = false) {
        using var zip = ZipFile.OpenRead(archive);
        var entries = zip.Entries.Where(x => !x.FullName.EndsWith('/')).ToArray();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in entries) {
            var target = ManagedClient.SafePath(destination, entry.FullName);
            // The package is rejected if two entries resolve to the same target ignoring case
            // (A.dll and a.dll), if any entry sits under a top-level local-data folder, or if a
            // root settings.json exists.
            if (!paths.Add(target) || entry.FullName.Split('/')[0].Equals("local-data", StringComparison.OrdinalIgnoreCase) || entry.FullName.Equals("settings.json", StringComparison.OrdinalIgnoreCase))
                throw new IOException("The launcher update contains duplicate or personal files.");
            total = checked(total + entry.Length);
        }
        // The uncompressed total may not exceed 2 GiB, and SelveRo.exe must sit at the archive
        // root with exactly that case.
        if (entries.Length == 0 || total > 2_147_483_648 || !entries.Any(x => x.FullName == "SelveRo.exe"))
            throw new IOException("Invalid launcher package.");
        // A managed install requires client-release.json, and a standalone install forbids it.
        if (entries.Any(x => x.FullName.Equals("client-release.json", StringComparison.OrdinalIgnoreCase)) != managed)
            throw new IOException("The update package does not match this installation type.");
        if (managed) {
            using var channel = new StreamReader((entries.SingleOrDefault(x => x.FullName.Equals("launcher.channel", StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("Managed update channel is missing.")).Open());
            if (channel.ReadToEnd().Trim() != "managed-stable")
                throw new IOException("Unexpected managed update channel.");
        }
        StoragePreflight.Ensure([(destination, total)]);
        // With overwriteFiles set to false, extraction fails on any file that already exists in
        // the destination.
        ZipFile.ExtractToDirectory(archive, destination, overwriteFiles: false);
    }

    public static bool SameInstallation(string executable, string root) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(executable)), Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

}
