using System.Diagnostics;

namespace SelveRo.Services;

/// <summary>
/// The Legendary Expert DAT for Rennetia. Rennetia's XIPivot is an addon that starts after the game has read this
/// table, so the copy that Update writes into the legendary overlay is also placed in the game folder, keeping the
/// first original beside it as .legendary.orig. A game folder that needs administrator rights is written by an
/// elevated copy of the launcher: --install-expert-dat GAME OVERLAY.
/// </summary>
public static class EarlyDatService
{
    public const string ExpertDat = "ROM/181/72.DAT";
    private const string HelperArgument = "--install-expert-dat";

    private static string ResultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveRo", "expert-dat.txt");

    public static bool TryRunElevatedHelper(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length != 3 || !args[0].Equals(HelperArgument, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            Place(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]));
            AtomicFile.WriteText(ResultPath, "ok");
        }
        catch (Exception ex)
        {
            exitCode = 1;
            App.Log("expert-dat", ex);
            try { AtomicFile.WriteText(ResultPath, ex.Message); }
            catch { /* the exit code still reports the failure */ }
        }
        return true;
    }

    /// <summary>Returns what was done, or "" when the Expert DAT is already in place (always for Ashita).</summary>
    public static async Task<string> EnsureInstalledAsync(string clientKind, string ffxiPath, string overlayDirectory, IProgress<string>? progress, CancellationToken ct = default)
    {
        if (!string.Equals(clientKind, Constants.RennetiaClient, StringComparison.OrdinalIgnoreCase))
            return "";
        var (source, target) = Paths(ffxiPath, overlayDirectory);
        if (File.Exists(target) && UpdateTransaction.Hash(target) == UpdateTransaction.Hash(source))
            return "";
        try
        {
            Place(ffxiPath, overlayDirectory);
        }
        catch (UnauthorizedAccessException)
        {
            await PlaceElevatedAsync(ffxiPath, overlayDirectory, progress, ct);
        }
        return "Placed the Legendary Expert DAT where Rennetia reads it.";
    }

    private static (string Source, string Target) Paths(string ffxiPath, string overlayDirectory)
    {
        if (string.IsNullOrWhiteSpace(ffxiPath) || !PathFinder.LooksLikeFfxi(ffxiPath))
            throw new InvalidOperationException("Set your FINAL FANTASY XI folder before installing the Legendary Expert DAT.");
        var source = UpdateTransaction.SafePath(overlayDirectory, ExpertDat);
        if (!File.Exists(source))
            throw new InvalidOperationException("The Legendary Expert DAT is not in the overlay yet. Press Update Legendary DATs, then try again.");
        return (source, UpdateTransaction.SafePath(ffxiPath, ExpertDat));
    }

    private static void Place(string ffxiPath, string overlayDirectory)
    {
        var (source, target) = Paths(ffxiPath, overlayDirectory);
        var original = target + ".legendary.orig";
        if (File.Exists(target) && !File.Exists(original))
            File.Copy(target, original);
        AtomicFile.Copy(source, target);
    }

    private static async Task PlaceElevatedAsync(string ffxiPath, string overlayDirectory, IProgress<string>? progress, CancellationToken ct)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            throw new InvalidOperationException("The launcher could not locate its own executable for the permission step.");
        progress?.Report("Windows will ask permission to place the Legendary Expert DAT in the game folder. Choose Yes.");
        if (File.Exists(ResultPath)) File.Delete(ResultPath);
        var start = new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory };
        foreach (var argument in new[] { HelperArgument, ffxiPath, overlayDirectory })
            start.ArgumentList.Add(argument);
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("Windows needs permission to place the Legendary Expert DAT. Press Update again and choose Yes.", ex);
        }

        using var helper = process ?? throw new InvalidOperationException("Windows did not start the permission step.");
        await helper.WaitForExitAsync(ct);
        if (helper.ExitCode != 0)
            throw new InvalidOperationException(File.Exists(ResultPath) ? File.ReadAllText(ResultPath).Trim()
                : "The Legendary Expert DAT was not placed. Press Update again and choose Yes when Windows asks.");
    }
}
