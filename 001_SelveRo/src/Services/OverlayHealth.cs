namespace SelveRo.Services;

/// <summary>Checks the legendary XIPivot overlay (scan cached until Invalidate) and puts it right.</summary>
public static class OverlayHealth
{
    private static readonly object Gate = new();
    private static string? _key;
    private static HealthReport? _report;

    public static bool GameLooksRunning() => ClientFreeze.GameLooksRunning();

    public static HealthReport Scan(string clientKind, string? ffxiPath, string? clientPath, string? pivotRoot)
    {
        // An update stages its files in the overlay folder, which changes the folder's write time: a new scan follows.
        var overlayStamp = string.IsNullOrWhiteSpace(pivotRoot) ? default
            : Directory.GetLastWriteTimeUtc(XiPivotService.OverlayDirectory(clientKind, pivotRoot));
        var key = string.Join("\n", clientKind, ffxiPath, clientPath, pivotRoot, overlayStamp.Ticks);
        lock (Gate)
            if (_key == key && _report != null)
                return _report;

        var report = new HealthReport();
        // Without XIPivot there is no overlay to check; setup says what to do.
        if (!string.IsNullOrWhiteSpace(pivotRoot) && XiPivotService.MatchesClient(clientKind, pivotRoot))
        {
            void Add(bool blocks, string title, string detail) => report.Issues.Add(new HealthIssue { BlocksPlay = blocks, Title = title, Detail = detail });
            var overlay = XiPivotService.OverlayDirectory(clientKind, pivotRoot);
            var empty = !Directory.Exists(overlay) || !Directory.EnumerateFiles(overlay, "*", SearchOption.AllDirectories)
                .Any(f => f.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase));
            if (empty)
                Add(false, "The legendary overlay is empty.", "XIPivot has no Legendary DATs, so names and Expert text show as retail. Fix writes them again; retail FFXI is not changed.");
            try
            {
                if (!XiPivotService.ListOverlayChoices(clientKind, pivotRoot, null, false)[0].Enabled)
                    Add(false, "The legendary overlay is not enabled.", "XIPivot does not load the legendary overlay. Fix lists it first again.");
            }
            catch (IOException ex)
            {
                Add(false, "XIPivot's settings cannot be read.", ex.Message);
            }
            var wrong = ItemDatGuard.ClientLayoutRelPaths.Where(rel => File.Exists(Path.Combine(overlay, rel)) &&
                (ItemDatGuard.IsPalUiRel(rel) || ItemDatGuard.DetectStride(Path.Combine(overlay, rel)) != ItemDatGuard.Record1400)).ToList();
            if (wrong.Count > 0)
                Add(true, "Old item tables are in the overlay.", string.Join(", ", wrong) + " in the legendary overlay do not match the September client and can crash it. Fix removes them.");
            if (UpdateTransaction.Pending(overlay))
                Add(true, "An update was interrupted.", "The previous Legendary files are backed up. Fix restores them; then press Update.");
            report.CanRepair = !report.Ok && (!empty || XiPivotService.CountPendingOverlayFiles(clientKind, pivotRoot, ffxiPath ?? "") > 0);
        }

        lock (Gate)
        {
            _key = key;
            _report = report;
        }
        return report;
    }

    /// <summary>Recovers an interrupted update, lists and refills the legendary overlay and removes item tables the client cannot read.</summary>
    public static string Repair(string clientKind, string? ffxiPath, string? clientPath, string? pivotRoot)
    {
        if (string.IsNullOrWhiteSpace(pivotRoot) || !XiPivotService.MatchesClient(clientKind, pivotRoot))
            throw new InvalidOperationException("XIPivot is not installed for this client. Press Set up Legendary first.");
        var overlay = XiPivotService.OverlayDirectory(clientKind, pivotRoot);
        if (UpdateTransaction.Pending(overlay))
            UpdateTransaction.Recover(overlay);
        XiPivotService.PrepareLegendaryOverlay(clientKind, pivotRoot);
        XiPivotService.EnableBoot(clientKind, clientPath);
        var written = XiPivotService.SeedLegendaryOverlay(clientKind, pivotRoot, ffxiPath ?? "");
        var notes = ItemDatGuard.ApplyAfterOverlayWrite(clientKind, ffxiPath ?? "", clientPath, overlay);
        return ($"Restored the legendary overlay ({written} packaged DAT file(s) written); XIPivot loads it first. Retail FFXI was not changed. " + notes).Trim();
    }

    public static void Invalidate()
    {
        lock (Gate)
            _report = null;
    }
}
