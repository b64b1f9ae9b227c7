using System.Diagnostics;

namespace SelveRo.Services;

/// <summary>Set up Legendary without a managed game copy: a fresh or existing Ashita / Rennetia, XIPivot, addons and the Legendary overlay.</summary>
public sealed class ClientSetupService
{
    private static readonly TimeSpan RennetiaFirstRunLimit = TimeSpan.FromMinutes(15);

    public async Task<ClientSetupResult> RunAsync(
        string clientKind,
        string? existingClientPath,
        UpdateService updates,
        string updateUrl,
        IProgress<string>? progress,
        CancellationToken ct = default)
    {
        var kind = string.Equals(clientKind, Constants.RennetiaClient, StringComparison.OrdinalIgnoreCase)
            ? Constants.RennetiaClient : Constants.AshitaClient;
        var notes = new List<string>();
        string client;
        if (string.IsNullOrWhiteSpace(existingClientPath))
        {
            client = await ClientInstallService.InstallAsync(kind, progress, ct);
            if (kind == Constants.RennetiaClient)
                await FirstRunRennetiaAsync(client, RennetiaFirstRunLimit, progress, ct);
            notes.Add($"Installed {kind}.");
        }
        else
        {
            // An existing client keeps everything it has; only a missing loader is added.
            client = existingClientPath;
            await ClientInstallService.EnsureXiloaderAsync(client, progress, ct);
        }

        // InstallAsync also prepares the legendary overlay and enables XIPivot at boot.
        var pivot = await XiPivotService.InstallAsync(kind, client, updates, updateUrl, progress, ct);
        notes.Add("XIPivot installed. Overlay legendary loads on boot.");
        notes.AddRange(new AddonService().EnsureRequired(kind, client));
        return new ClientSetupResult { ClientPath = client, PivotPath = pivot, Notes = notes };
    }

    /// <summary>A fresh Rennetia.exe fetches its own files on its first start, then the user closes it.</summary>
    public static async Task FirstRunRennetiaAsync(string client, TimeSpan limit, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Rennetia is downloading its own files. Wait until it finishes, then close Rennetia.");
        using var rennetia = Process.Start(new ProcessStartInfo(Path.Combine(client, "Rennetia.exe"))
        {
            WorkingDirectory = client,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("Rennetia.exe did not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(limit);
        try
        {
            await rennetia.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                "Rennetia did not finish its first update in time. Open Rennetia.exe once yourself, wait for the update, close it, then press Set up Legendary again.");
        }
    }
}
