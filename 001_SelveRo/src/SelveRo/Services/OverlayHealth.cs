namespace SelveRo.Services;

public static class OverlayHealth
{
    public static bool GameLooksRunning() => throw new NotImplementedException("issue 5");
    public static HealthReport Scan(string clientKind, string? ffxiPath, string? clientPath, string? pivotRoot) => throw new NotImplementedException("issue 5");
    public static string Repair(string clientKind, string? ffxiPath, string? clientPath, string? pivotRoot) => throw new NotImplementedException("issue 5");
    public static void Invalidate() => throw new NotImplementedException("issue 5");
}
