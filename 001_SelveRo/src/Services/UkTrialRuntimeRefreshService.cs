using System.Xml.Linq;

namespace SelveRo.Services;

/// <summary>Prepares the isolated UK trial Rennetia runtime before a UK test-server launch.</summary>
public static class UkTrialRuntimeRefreshService
{
    public static async Task<UkTrialRefreshResult> RefreshAsync(string normalRennetiaPath, string? launcherRoot, string? localDataRoot, string? rennetiaProfile, string portalBaseUrl, string login, string password, string? authorizedHost, bool testModeEnabled, CancellationToken ct = default)
    {
        if (!testModeEnabled || !string.Equals(authorizedHost?.Trim(), UkVisualTrialRuntime.TestHost, StringComparison.Ordinal))
            throw new InvalidOperationException("The UK trial runtime is prepared only in Test server mode, for an account the portal allowed on the UK test host.");
        if (UkVisualTrialRuntime.HasTrialMarkerForRefresh(normalRennetiaPath))
            throw new InvalidOperationException("Choose your normal Rennetia folder. The marked UK trial copy cannot be the source of the trial runtime.");
        launcherRoot ??= AppContext.BaseDirectory;
        localDataRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Legendary", "UKVisualTrial");
        var runtime = Path.GetFullPath(Path.Combine(localDataRoot, "Rennetia"));
        var reused = File.Exists(Path.Combine(runtime, UkVisualTrialRuntime.MarkerName));
        int Binaries() => Directory.Exists(runtime)
            ? Directory.EnumerateFiles(runtime).Count(f => Path.GetExtension(f).ToLowerInvariant() is ".exe" or ".dll") : 0;
        var before = Binaries();
        await UkTrialRuntimeBootstrap.EnsureBaseAsync(normalRennetiaPath, runtime, ct);
        var copied = Binaries() - before;

        // XIPivot comes from the normal folder; the trial's boot script and overlay order are its own.
        var pivot = Path.Combine("addons", "XIPivot");
        foreach (var file in new[] { Path.Combine(pivot, "XIPivot.lua"), Path.Combine(pivot, "libs", "_XIPivot.dll") })
        {
            var source = Path.Combine(normalRennetiaPath, file);
            var target = Path.Combine(runtime, file);
            if (File.Exists(target) || !File.Exists(source)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
            copied++;
        }
        var init = Path.Combine(runtime, "scripts", "init.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(init)!);
        if (!File.Exists(init)) await File.WriteAllTextAsync(init, "lua load XIPivot" + Environment.NewLine, ct);
        var overlays = Path.Combine(runtime, pivot, "data", "settings.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(overlays)!);
        new XDocument(new XElement("settings", new XElement("global",
            new XElement("overlays", "HomePoint-Aetheryte-Test,Mist-Zone275-Test-20261113-r1")))).Save(overlays);

        // The portal authorises the download again; the pinned size and SHA-256 are checked there.
        var assets = await UkTrialAssetProvisioner.EnsureInstalledAsync(portalBaseUrl, login, password, authorizedHost!, testModeEnabled, runtime, ct);
        var marker = Path.Combine(launcherRoot, "local-data", "uk-visual-trial", UkVisualTrialRuntime.MarkerName);
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        await File.WriteAllTextAsync(marker, UkVisualTrialRuntime.MarkerText, ct);
        UkVisualTrialRuntime.Resolve(authorizedHost, "Rennetia", normalRennetiaPath, launcherRoot, localDataRoot);
        return new UkTrialRefreshResult(reused, copied, 0, runtime, reused && assets.ReusedExisting
            ? "The isolated UK Rennetia runtime is ready."
            : $"Prepared the isolated UK Rennetia runtime ({copied} files copied, trial assets {assets.Version}).");
    }
}
