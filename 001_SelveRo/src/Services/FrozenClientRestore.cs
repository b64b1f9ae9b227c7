/*
 * Replaces three fixed DLLs in a game folder with vault copies, verifying each by SHA-256, and
 * keeps a journal so an interrupted replacement can be rolled back. Apply checks the vault, takes
 * an exclusive lock file, and rolls back any earlier unfinished session. It then backs up the
 * originals and stages the new copies in a per-session folder, and writes the journal as the
 * pending marker before moving anything into the game folder. On any failure it calls
 * RecoverLocked, which validates the journal and every file before restoring. The marker existing
 * means a session is unfinished; deleting it ends that session.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveRo.Services;

/// <summary>Transactional repair of only the three reviewed client DLLs.</summary>
public sealed class FrozenClientRestore
{
    /// <summary>
    /// Default expected hashes, keyed by file name. The constructor also treats this key set as the
    /// only allowed scope.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SeptemberHashes = new Dictionary<string, string>
    {
        ["FFXi.dll"] = "9053D4106160A073A215DCD1D9045C804A27F459C6CB7CACEC74EAEFAF827BC7",
        ["FFXiMain.dll"] = "F2245D1C9D06E02C36624942483913F5120C0D40777FC1BB8703C6F4BDA823E4",
        ["FFXiResource.dll"] = "38E52738D81382F013EC3B19E82E2F60C41C1FE0E4AA45489876BBD4A1FB2B50",
    };

    private readonly IReadOnlyDictionary<string, string> hashes;

    public FrozenClientRestore(IReadOnlyDictionary<string, string>? expected = null)
    {
        hashes = expected ?? SeptemberHashes;
        // The key sets are compared in sorted order, so insertion order does not matter. A
        // dictionary with the same three names but different hashes is accepted.
        if (hashes.Count != 3 || !hashes.Keys.Order().SequenceEqual(SeptemberHashes.Keys.Order()))
            throw new ArgumentException("Only the three reviewed game DLLs may be repaired.");
    }

    private static string StateRoot(string game) => Path.Combine(game, ".legendary-client-repair");
    private static string Marker(string game) => Path.Combine(StateRoot(game), "pending.json");
    public static bool HasPendingRepair(string game) => File.Exists(Marker(game));

    /// <summary>
    /// Convert.ToHexString yields uppercase hex: 64 characters for a SHA-256 digest.
    /// </summary>
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public void ValidateVault(string vault)
    {
        foreach (var kv in hashes)
        {
            // Throws on the first missing or mismatched file, so Apply copies nothing from a
            // partial vault.
            if (!File.Exists(Path.Combine(vault, kv.Key)) || !Hash(Path.Combine(vault, kv.Key)).Equals(kv.Value, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Launcher repair files are missing or damaged. Reinstall the verified Selvero package.");
        }
    }

    /// <summary>
    /// Existed false means OriginalHash is null, and rollback deletes whatever is at that name.
    /// </summary>
    private sealed record Saved(string Name, bool Existed, string? OriginalHash, string ReplacementHash);
    private sealed record Journal(string Session, List<Saved> Files);

    private static void Save(string path, object value)
    {
        // The journal is written to a .tmp file and flushed to disk, then moved over the target,
        // so a reader sees either the old journal or the complete new one.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }

    private static void NoRedirect(string directory)
    {
        try { WindowsPathSafety.CheckAncestry(directory); }
        catch (IOException ex) { throw new InvalidOperationException("Client repair backup folders must not be redirected.", ex); }
    }

    private FileStream Lock(string game)
    {
        var root = StateRoot(game);
        Directory.CreateDirectory(root);
        NoRedirect(root);
        // FileShare.None makes any second Apply or Recover fail to open the lock while this stream
        // lives. Disposing the stream releases it.
        return new FileStream(Path.Combine(root, "repair.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public void Recover(string game)
    {
        using var guard = Lock(game);
        RecoverLocked(game);
    }

    private void RecoverLocked(string game)
    {
        if (!HasPendingRepair(game)) return;
        var journalEnvelope = JsonSerializer.Deserialize<Journal>(File.ReadAllText(Marker(game))) ?? throw new InvalidOperationException("Invalid repair journal; preserve backups and contact support.");
        // Session must be a 32-digit "N" GUID before it is joined into the vault path. The journal
        // must list exactly the expected names.
        if (!Guid.TryParseExact(journalEnvelope.Session, "N", out _) || journalEnvelope.Files.Count != hashes.Count || !journalEnvelope.Files.Select(f => f.Name).Order().SequenceEqual(hashes.Keys.Order()))
            throw new InvalidOperationException("Invalid repair journal scope; no files changed.");
        var vault = Path.Combine(StateRoot(game), journalEnvelope.Session);
        NoRedirect(vault);
        // This first pass only checks, so nothing changes unless every backup and every current
        // file is consistent.
        foreach (var file in journalEnvelope.Files)
        {
            if (!hashes[file.Name].Equals(file.ReplacementHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Repair journal belongs to another client release.");
            var before = Path.Combine(vault, file.Name + ".before");
            if (file.Existed && (!File.Exists(before) || Hash(before) != file.OriginalHash))
                throw new InvalidOperationException("Client repair backup is missing or damaged; preserve the repair folder.");
            var destination = Path.Combine(game, file.Name);
            if (File.Exists(destination))
            {
                var current = Hash(destination);
                // Only two states are accepted: the untouched original or the replacement.
                if (current != file.OriginalHash && !current.Equals(file.ReplacementHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Game files changed after the interrupted repair. Contact support before restoring backups.");
            }
        }
        foreach (var file in journalEnvelope.Files)
        {
            var destination = Path.Combine(game, file.Name);
            if (file.Existed)
            {
                // Files that already match their original are skipped. Otherwise the backup is
                // copied to .recover and renamed over the destination, which leaves .before intact
                // for a retry.
                if (!File.Exists(destination) || Hash(destination) != file.OriginalHash)
                {
                    var recovered = Path.Combine(vault, file.Name + ".recover");
                    File.Copy(Path.Combine(vault, file.Name + ".before"), recovered, true);
                    File.Move(recovered, destination, true);
                    if (Hash(destination) != file.OriginalHash) throw new IOException("Restored DLL verification failed.");
                }
            }
            else if (File.Exists(destination)) File.Delete(destination);
        }
        File.WriteAllText(Path.Combine(vault, "result.txt"), "Restored original DLLs. Backups retained.");
        // The marker is deleted last, so a crash during restoring leaves it for a later Recover.
        File.Delete(Marker(game));
    }

    public string Apply(string vault, string game, Action<string>? progress = null)
    {
        ValidateVault(vault);
        using var guard = Lock(game);
        // Rolls back an earlier interrupted session under the same lock before a new session
        // starts.
        RecoverLocked(game);
        var session = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(StateRoot(game), session);
        Directory.CreateDirectory(folder);
        var saved = new List<Saved>();
        foreach (var (name, expectedHash) in hashes)
        {
            var destination = Path.Combine(game, name);
            var existed = File.Exists(destination);
            string? original = null;
            if (existed)
            {
                var backup = Path.Combine(folder, name + ".before");
                File.Copy(destination, backup);
                original = Hash(backup);
                // Hashing the destination again detects a change made while the backup was being
                // copied.
                if (Hash(destination) != original) throw new IOException("Game file changed during backup.");
            }
            var stagedFile = Path.Combine(folder, name + ".new");
            File.Copy(Path.Combine(vault, name), stagedFile);
            if (!Hash(stagedFile).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Staged repair file verification failed.");
            saved.Add(new Saved(name, existed, original, expectedHash));
        }
        var journal = new Journal(session, saved);
        Save(Path.Combine(folder, "journal.json"), journal);
        // The marker is written only after every backup and staged file is verified, so Recover
        // always finds the .before files it needs.
        Save(Marker(game), journal);
        try
        {
            foreach (var file in saved)
            {
                progress?.Invoke("Restoring " + file.Name);
                var destination = Path.Combine(game, file.Name);
                // Each destination must still be in the state the journal recorded before it is
                // overwritten.
                if ((file.Existed && Hash(destination) != file.OriginalHash) || (!file.Existed && File.Exists(destination)))
                    throw new IOException("Game file changed during repair.");
                File.Move(Path.Combine(folder, file.Name + ".new"), destination, true);
                if (!Hash(destination).Equals(file.ReplacementHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("DLL verification failed.");
            }
            File.WriteAllText(Path.Combine(folder, "result.txt"), "Repaired all three DLLs. Original backups retained.");
            // On success the marker is removed, but the session folder and its .before backups
            // stay.
            File.Delete(Marker(game));
            return folder;
        }
        catch (Exception ex)
        {
            // Rolls back to the originals. If that also fails, both errors are thrown together and
            // the marker stays in place.
            try { RecoverLocked(game); }
            catch (Exception restoreFailure) { throw new AggregateException("Repair interrupted; launch is blocked. Preserve " + folder + " and contact support.", ex, restoreFailure); }
            throw new IOException("Repair failed. Your original game DLLs were restored; backups are in " + folder, ex);
        }
    }
}
