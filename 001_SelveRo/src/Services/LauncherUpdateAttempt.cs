/*
 * Stores the version and SHA-256 of the last launcher update tried under local-data, so the same
 * release is not applied automatically twice.
 */
using System.IO;
using System.Text.Json;

namespace SelveRo.Services;

/// <summary>Small local proof that one exact launcher release was tried.</summary>
public static class LauncherUpdateAttempt {
    static string StatePath(string root) => Path.Combine(root, "local-data", "launcher-update-attempt.json");

    /// <summary>
    /// A missing file means no retry is needed. A manual retry is required when the file is over
    /// 4096 bytes, unreadable, unparsable or missing a field, or when it names the same version and
    /// hash, with the hash compared ignoring case.
    /// </summary>
    public static bool NeedsManualRetry(string root, SelveRo.Models.LauncherManifest manifest) {
        var path = StatePath(root);
        if (!File.Exists(path))
            return false;
        try {
            if (new FileInfo(path).Length > 4096)
                return true;
            var attempt = JsonSerializer.Deserialize<Attempt>(File.ReadAllText(path));
            return attempt == null || string.IsNullOrWhiteSpace(attempt.Version) || string.IsNullOrWhiteSpace(attempt.Sha256) ||
                   (attempt.Version == manifest.Version && attempt.Sha256.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return true;
        }
    }

    public static void Record(string root, SelveRo.Models.LauncherManifest manifest) =>
        AtomicFile.WriteText(StatePath(root), JsonSerializer.Serialize(new Attempt(manifest.Version, manifest.Sha256)));

    sealed record Attempt(string Version, string Sha256);
}
