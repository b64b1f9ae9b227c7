using SelveRo.Models;

namespace SelveRo.Services;

public static class XiPivotService
{
    public static string? Find(string clientKind, string? clientPath) => throw new NotImplementedException("issue 5");
    public static bool MatchesClient(string clientKind, string pivotRoot) => throw new NotImplementedException("issue 5");
    public static string DatsRoot(string clientKind, string pivotRoot) => throw new NotImplementedException("issue 5");
    public static string OverlayDirectory(string clientKind, string pivotRoot) => throw new NotImplementedException("issue 5");
    public static string PrepareLegendaryOverlay(string clientKind, string pivotRoot) => throw new NotImplementedException("issue 5");
    public static void EnableBoot(string clientKind, string? clientPath) => throw new NotImplementedException("issue 5");
    public static int SeedLegendaryOverlay(string clientKind, string pivotRoot, string ffxiPath) => throw new NotImplementedException("issue 5");
    public static void ValidateOverlaySettings(string clientKind, string pivotRoot) => throw new NotImplementedException("issue 5");
    public static void SetOverlayEnabled(string clientKind, string pivotRoot, string id, bool enabled, bool applyExternally) => throw new NotImplementedException("issue 5");
    public static IReadOnlyList<PivotOverlayRow> ListOverlayChoices(string clientKind, string pivotRoot, UpdateManifest? manifest, bool applyExternally) => throw new NotImplementedException("issue 5");
    public static int CountPendingOverlayFiles(string clientKind, string pivotRoot, string ffxiPath) => throw new NotImplementedException("issue 5");
    public static Task<string> InstallAsync(string clientKind, string clientPath, UpdateService updates, string updateUrl, IProgress<string>? progress, CancellationToken ct = default) => throw new NotImplementedException("issue 5");
}
