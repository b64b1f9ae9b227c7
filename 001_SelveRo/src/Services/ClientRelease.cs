namespace SelveRo.Services;

/// <summary>client-release.json beside the launcher: where the pinned release manifest is.</summary>
public sealed class ClientReleaseSource
{
    public string ManifestUrl { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
}

public sealed class ClientRelease
{
    public int Schema { get; set; }
    public string Region { get; set; } = "";
    public string Version { get; set; } = "";
    public List<ClientReleaseFile>? Files { get; set; }
}

public sealed class ClientReleaseFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
