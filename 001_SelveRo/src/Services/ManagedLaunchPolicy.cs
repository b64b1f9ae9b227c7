/*
 * Decides whether a game launch may proceed, with Issue turning each expected failure into a
 * user-facing message and returning null on success. Without a manifest, only unmanaged folders
 * pass. With one, the game must be the copy selected in current.txt, stamped with the manifest's
 * hash, detected as US and holding the PlayOnline dictionaries, after which the client-specific
 * runtime checks run.
 */
namespace SelveRo.Services;

public static class ManagedLaunchPolicy
{
    public static void Validate(string clientKind, string? game, string? clientPath, string manifest, string root, bool requireManaged = false)
    {
        if (!File.Exists(manifest))
        {
            // With a descriptor present, Issue passes requireManaged, so a missing prepared
            // manifest blocks play outright.
            if (requireManaged) throw new IOException("Run Set up / Repair Legendary to download and verify your separate game copy before playing.");
            if (!string.IsNullOrWhiteSpace(game))
            {
                // A folder inside the managed root, or one carrying .legendary-client.json, is a
                // managed copy whose recipe is gone, whereas any other folder is launched
                // unchecked.
                if (ClientRegion.Canonical(game).StartsWith(ClientRegion.Canonical(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(game, ".legendary-client.json")))
                    throw new IOException("The managed client's preparation recipe is missing. Run Set up / Repair Legendary before playing.");
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(game)) throw new InvalidOperationException("Run Set up / Repair Legendary before playing.");
        // A missing current.txt throws FileNotFoundException, an IOException that Issue reports as
        // a message.
        string current = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(current, "^client-[a-f0-9]{32}$")) throw new IOException("Invalid game selection. Run Set up / Repair Legendary.");
        string selected = ManagedClient.SafePath(root, current);
        if (!ClientRegion.Canonical(game).Equals(ClientRegion.Canonical(selected), StringComparison.OrdinalIgnoreCase)) throw new IOException("The selected game folder is not the prepared Legendary copy. Run Set up / Repair Legendary.");
        using var stream = File.OpenRead(manifest);
        // This matches Prepare's stamp when it hashed the raw manifest bytes.
        string expected = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        // The recipe hash prevents partial syncs, while the region scan
        // catches in-place changes that a recipe-only comparison would miss.
        if (!File.ReadAllText(Path.Combine(selected, ".complete")).Trim().Equals(expected, StringComparison.OrdinalIgnoreCase) || ClientRegion.Detect(selected) != GameRegion.US)
            throw new IOException("The local English client preparation is incomplete or out of date. Run Set up / Repair Legendary.");
        ManagedClient.ValidatePlayOnlineData(selected);
        if (string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            // Rennetia checks only its root for the runtime DLLs and never reaches the Ashita
            // requirements.
            ManagedNativeRuntime.Validate("Rennetia", clientPath);
            ManagedRennetia.Validate(clientPath);
            return;
        }
        // Any kind other than Rennetia must be Ashita v4 with a launcher and
        // polplugins/sandbox.dll, otherwise it is refused.
        if (!string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(clientPath) || !PathFinder.IsAshitaV4(clientPath) || AshitaBootService.FindLauncher(clientPath) == null || !File.Exists(Path.Combine(clientPath, "polplugins", "sandbox.dll")))
            throw new InvalidOperationException("The prepared game requires Ashita v4 with Sandbox. Run Set up / Repair Legendary; a standalone loader cannot select this game copy.");
        ManagedAshita.ValidateIsolationFiles(clientPath);
        ManagedNativeRuntime.Validate("Ashita", clientPath);
    }

    public static string? Issue(string clientKind, string? game, string? clientPath)
    {
        // Exceptions outside these four types are not caught and propagate to the caller.
        try { Validate(clientKind, game, clientPath, ManagedClient.ManifestPath, ManagedClient.Root, File.Exists(ClientDownload.DescriptorPath)); return null; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException) { return ex.Message; }
    }
}
