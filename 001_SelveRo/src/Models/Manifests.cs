namespace SelveRo.Models;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<UpdateFile> Files { get; set; } = [];
}

public sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class LauncherManifest
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string File { get; set; } = "";
    public string Distribution { get; set; } = "";
}

public sealed class LauncherFeed
{
    public LauncherManifest? Manifest { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool AutomaticUpdateAllowed { get; init; }
    public string Message { get; init; } = "";
}
