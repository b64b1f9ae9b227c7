namespace SelveRo.Services;

public static class OverlayPackService
{
    public static string Key(string packNameOrId) => throw new NotImplementedException("issue 5");
    public static object? Find(string id) => throw new NotImplementedException("issue 5");
    public static string? PageUrl(string id) => throw new NotImplementedException("issue 5");
    public static Task InstallAsync(string clientKind, string pivotRoot, string id, bool widescreen, UpdateService updates, string updateUrl, IProgress<string>? progress, Func<string, string?> pickZip, Func<string, string?> pickFolder, Action<string> openUrl, CancellationToken ct) => throw new NotImplementedException("issue 5");
    public static Task InstallFromZipAsync(string clientKind, string pivotRoot, string id, string zipPath, string title, IProgress<string>? progress, CancellationToken ct) => throw new NotImplementedException("issue 5");
}
