using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SelveRo.Services;

/// <summary>Optional XIPivot packs by other authors: downloaded from the author's page, installed from the ZIP.</summary>
public static class OverlayPackService
{
    public sealed record Pack(string Id, string Title, string Summary, string PageUrl);

    // The authors publish the packs; these pages lead to their downloads.
    internal static readonly IReadOnlyList<Pack> Packs =
    [
        new("XIView", "XIView", "Redrawn menus and interface. Optional; by its own author.", "https://github.com/search?q=XIView+FFXI&type=repositories"),
        new("FFXI-HD", "FFXI-HD", "High-resolution textures. Optional; by its own author.", "https://github.com/search?q=FFXI-HD&type=repositories"),
    ];

    public static string Key(string packNameOrId) => Regex.Replace(packNameOrId, "[^A-Za-z0-9]", "").ToLowerInvariant();

    public static Pack? Find(string id) => Packs.FirstOrDefault(pack => Key(pack.Id) == Key(id));

    public static string? PageUrl(string id) => Find(id)?.PageUrl;

    /// <summary>Guided install: opens the author's page, then installs the ZIP, or the unpacked folder, the player selects.</summary>
    public static async Task InstallAsync(string clientKind, string pivotRoot, string id, bool widescreen, UpdateService updates, string updateUrl, IProgress<string>? progress, Func<string, string?> pickZip, Func<string, string?> pickFolder, Action<string> openUrl, CancellationToken ct)
    {
        var pack = Find(id) ?? throw new InvalidOperationException("Select an optional overlay pack.");
        openUrl(pack.PageUrl);
        var variant = widescreen ? " (the widescreen version, if offered)" : " (the 4:3 version, if offered)";
        var zip = pickZip("Select the downloaded " + pack.Title + " ZIP" + variant);
        if (!string.IsNullOrWhiteSpace(zip))
        {
            await InstallFromZipAsync(clientKind, pivotRoot, pack.Id, zip, pack.Title, progress, ct);
            return;
        }

        var folder = pickFolder("Select the unpacked " + pack.Title + " folder" + variant);
        if (string.IsNullOrWhiteSpace(folder)) return;
        // The archive rules (DAT layout, sizes, one pack) apply to a folder as well.
        var packed = Path.Combine(Path.GetTempPath(), "SelveRo-overlay-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            ZipFile.CreateFromDirectory(folder, packed);
            await InstallFromZipAsync(clientKind, pivotRoot, pack.Id, packed, pack.Title, progress, ct);
        }
        finally
        {
            File.Delete(packed);
        }
    }

    public static Task InstallFromZipAsync(string clientKind, string pivotRoot, string id, string zipPath, string title, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Checking the " + title + " download…");
        return OverlayArchive.InstallAsync(clientKind, pivotRoot, id, zipPath, progress, ct);
    }
}
