/*
 * Starts the game by one of three routes chosen from clientKind and the folders present. Each
 * route writes its boot profile before starting a process, then returns a status message for the
 * caller. ManagedLaunchPolicy.Validate runs before any route is taken.
 */
using System.Diagnostics;
using System.IO;

namespace SelveRo.Services;

public static class LaunchService
{
    public static string Play(
        string clientKind,
        string? ashitaPath,
        string? rennetiaPath,
        string? xiloaderPath,
        string command,
        string? displaySlug = null,
        string? ffxiPath = null)
    {
        var isRennetia = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase);
        // The folder passed to validation is chosen by kind, so a missing Rennetia folder can also
        // be caught here.
        ManagedLaunchPolicy.Validate(clientKind, ffxiPath,
            isRennetia ? rennetiaPath : ashitaPath, ManagedClient.ManifestPath, ManagedClient.Root, File.Exists(ClientDownload.DescriptorPath));
        if (isRennetia)
        {
            // This route throws when its folder is missing; it does not fall back to starting
            // xiloader.
            if (string.IsNullOrWhiteSpace(rennetiaPath) || !Directory.Exists(rennetiaPath))
                throw new InvalidOperationException("Set your Rennetia folder, or switch the client to Ashita / xiloader.");
            // Same naming rule as AshitaBootService.Profile: slug "eu" gives "Legendary-eu".
            var profileName = string.IsNullOrWhiteSpace(displaySlug) ? "Legendary" : "Legendary-" + displaySlug;
            // A managed game copy uses pol.exe from the client folder as the boot file and a
            // command rewritten for that copy. Otherwise xiloaderPath and the given command are
            // written.
            if (ManagedRennetia.IsManaged(ffxiPath))
            {
                ManagedRennetia.Validate(rennetiaPath);
                RennetiaBootService.WriteLegendaryProfile(rennetiaPath, Path.Combine(rennetiaPath, "pol.exe"), ManagedRennetia.Command(command, ffxiPath), profileName, ffxiPath);
                Process.Start(ManagedRennetia.StartInfo(rennetiaPath, ffxiPath, profileName));
            }
            else
            {
                RennetiaBootService.WriteLegendaryProfile(rennetiaPath, xiloaderPath, command, profileName, ffxiPath);
                RennetiaBootService.Launch(rennetiaPath, profileName);
            }
            return "Launching through Rennetia.";
        }

        // The launcher route is taken only when the kind matches, the folder exists and a launcher
        // executable is found. Every other case, including a folder with no launcher, falls
        // through to starting xiloader directly.
        if (string.Equals(clientKind, "Ashita", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ashitaPath) && Directory.Exists(ashitaPath))
        {
            var launcher = AshitaBootService.FindLauncher(ashitaPath);
            if (launcher is not null)
            {
                AshitaBootService.WriteLegendaryProfile(ashitaPath, xiloaderPath, command, displaySlug, ffxiPath);
                Process.Start(new ProcessStartInfo
                {
                    FileName = launcher,
                    Arguments = AshitaBootService.LauncherArguments(ashitaPath, displaySlug),
                    WorkingDirectory = ashitaPath,
                    UseShellExecute = true
                });
                if (!PathFinder.IsAshitaV4(ashitaPath)) return "Launching through Ashita v3.";
                return PathFinder.IsPalFfxi(ffxiPath) ? "Launching through Ashita v4 (EU / PAL)." : "Launching through Ashita v4.";
            }
        }
        // The loader runs with command as its arguments, in its own folder, or in the app folder
        // when no directory can be taken from the path.
        Process.Start(new ProcessStartInfo
        {
            FileName = xiloaderPath!,
            Arguments = command,
            WorkingDirectory = Path.GetDirectoryName(xiloaderPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        });
        return "Launching xiloader.";
    }
}
