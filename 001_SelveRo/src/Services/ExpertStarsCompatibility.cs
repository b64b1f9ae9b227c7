namespace SelveRo.Services;

/// <summary>ExpertStars is an Ashita v4 plugin: it loads only into the v4 core that ClientInstallService installs.</summary>
public static class ExpertStarsCompatibility
{
    public static bool GameRunning() => ClientFreeze.GameLooksRunning();

    public static void ValidateCore(string ashitaRoot)
    {
        var root = PathFinder.ResolveAshitaRoot(ashitaRoot);
        if (root == null || PathFinder.DetectAshita(root) != AshitaEdition.V4 || !File.Exists(Path.Combine(root, "Ashita.dll")))
            throw new InvalidOperationException(
                "This folder is not the Ashita v4 core that ExpertStars is built for. " +
                "Press Set up Legendary to install a fresh Legendary Ashita, or select an Ashita v4 folder under Settings → Folders.");
    }

    public static void Validate(string clientPath, string expertStarsDllPath)
    {
        ValidateCore(clientPath);
        if (!File.Exists(expertStarsDllPath))
            throw new InvalidOperationException("ExpertStars.dll is missing from this launcher package. Download the launcher again.");
    }
}
