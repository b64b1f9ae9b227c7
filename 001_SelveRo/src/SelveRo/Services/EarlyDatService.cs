namespace SelveRo.Services;

public static class EarlyDatService
{
    public static bool TryRunElevatedHelper(string[] args, out int exitCode) => throw new NotImplementedException("issue 5");
    public static Task<string> EnsureInstalledAsync(string clientKind, string ffxiPath, string overlayDirectory, IProgress<string>? progress, CancellationToken ct = default) => throw new NotImplementedException("issue 5");
}
